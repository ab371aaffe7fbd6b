// Shows the support-case dialog as the diagnostics program would, then acts on its answer:
//   mono SupportExample.exe [FILE_TO_ATTACH]
using System;
using System.Windows.Forms;
using Zenlefen.DiagUI;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        using (var main = new MainForm())
        using (var dialog = new SupportForm(main))
        {
            // Any result other than OK counts as a cancel and exits with 1.
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                Console.WriteLine("Cancelled");
                return 1;
            }
            // A zip-only answer ends here with success, and no case is created.
            if (dialog.ZipOnly)
            {
                Console.WriteLine("A log file zip was asked for");
                return 0;
            }
            // With no argument, null is passed as the file to attach.
            bool created = dialog.CreateTicketWithAttachment(args.Length > 0 ? args[0] : null, "Sent by the example");
            // On failure, the form's static LastError gives the reason, and the exit code is 1.
            Console.WriteLine(created ? "Support case created" : "Support case failed: " + SupportForm.LastError);
            return created ? 0 : 1;
        }
    }
}
