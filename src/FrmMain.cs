/*
 * Builds a window with a labelled text box for each entry that ClsXml.LoadAppConfig returns, an
 * Extract button and a scrolling panel. Extract passes the SourceFile, OutputFolder and BaseName
 * boxes to ClsExtractFrame.Animate and shows each returned bitmap in the panel. It then hands
 * every text box's name and text to ClsXml.AddKey.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GifImageFromAnimation
{
    class FrmMain : Form
    {
        private FlowLayoutPanel pnlFrames = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };

        [STAThread]
        static void Main()
        {
            Application.Run(new FrmMain());
        }

        public FrmMain()
        {
            Text = "GifImageFromAnimation";
            Controls.Add(pnlFrames);
            Button btnExtract = new Button { Text = "Extract", Dock = DockStyle.Top };
            btnExtract.Click += BtnExtract_Click;
            Controls.Add(btnExtract);
            // Each key of Config\App.config gets a text box; docking puts the last at the top.
            foreach (string entry in new ClsXml().LoadAppConfig())
            {
                // A path may hold commas.
                string[] pair = entry.Split(new[] { ',' }, 2);
                // The box is named after the key so that Controls["OutputFolder"] and the others
                // find it, and the label, added after it, docks above it.
                Controls.Add(new TextBox { Name = pair[0], Text = pair[1], Dock = DockStyle.Top });
                Controls.Add(new Label { Text = pair[0], Dock = DockStyle.Top });
            }
        }

        private void BtnExtract_Click(object sender, EventArgs e)
        {
            try
            {
                string folder = Controls["OutputFolder"].Text;
                // A non-empty folder gains a trailing separator, so C:\out becomes C:\out\ on
                // Windows, while an empty folder stays empty.
                if (folder != "" && !folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    folder += Path.DirectorySeparatorChar;
                Bitmap[] frames = new ClsExtractFrame().Animate(Controls["SourceFile"].Text, folder, Controls["BaseName"].Text);
                pnlFrames.Controls.Clear();
                foreach (Bitmap frame in frames)
                    pnlFrames.Controls.Add(new PictureBox { Image = frame, SizeMode = PictureBoxSizeMode.AutoSize });

                // Settings are written only after extraction succeeds, because any exception jumps
                // straight to the catch.
                ClsXml xml = new ClsXml();
                foreach (TextBox box in Controls.OfType<TextBox>())
                    xml.AddKey(box.Name, box.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
