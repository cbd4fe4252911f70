// Stand-in for the Flash Player, which can't be had here. The launcher embeds this program as the
// resource "Embedded.FlashAdobe" and starts it with the movie URL as its one argument: it opens a
// window titled "Adobe Flash Player" that shows that URL, and runs until the window is closed.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FlashAdobe
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Form window = new Form { Text = "Adobe Flash Player", ClientSize = new Size(640, 400) };
            window.Controls.Add(new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                Text = "Movie URL:\r\n" + (args.Length > 0 ? args[0] : "(none)")
            });
            Application.Run(window);
        }
    }
}
