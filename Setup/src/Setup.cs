/*
 * With two arguments led by --auto-update or --auto-update-test, hands the second argument to
 * Program.AutoUpdate and returns its code; otherwise runs SetupWindow and returns zero.
 */
using System;
using System.Windows.Forms;

namespace RentaFen
{
    static class Setup
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && (args[0] == "--auto-update" || args[0] == "--auto-update-test")) return Program.AutoUpdate(args[1], args[0] == "--auto-update-test");
            Application.Run(new SetupWindow());
            return 0;
        }
    }
}
