// Stand-in for the Dradanor app, which can't be had here: it only opens a window titled "Dradanor".
using System.Windows.Forms;

static class Dradanor
{
    static void Main() { Application.Run(new Form { Text = "Dradanor" }); }
}
