/*
 * Tests the support dialog end to end: a driver shows it modally on its own STA thread, sets its
 * private controls through reflection, clicks buttons and reads and closes the message boxes it
 * opens. The facts check the order of the dialog's validation messages, the result and ZipOnly
 * flag each button leaves, label translation from a table file, and ticket creation sent through a
 * proxy at the shared Harness, whose data folder the test then reads. Each test ends by waiting
 * for the dialog thread to finish.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zenlefen.DiagUI;

/// <summary>
/// Shows a SupportForm with a MainForm on a thread of its own and works its controls as a user
/// would; message boxes are read and closed.
/// </summary>
class DialogDriver
{
    /// <summary>
    /// Set on the UI thread before the dialog is shown, and read by the test after Shown fires.
    /// </summary>
    public SupportForm Form;
    public DialogResult Result;
    readonly Thread UI;
    /// <summary>
    /// Set from the Shown event, so the constructor returns only once the dialog is on screen.
    /// </summary>
    readonly ManualResetEvent Shown = new ManualResetEvent(false);

    public DialogDriver(string uiCulture = null)
    {
        UI = new Thread(() =>
        {
            if (uiCulture != null)
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(uiCulture);
            Form = new SupportForm(new MainForm());
            Form.Shown += (s, e) => Shown.Set();
            Result = Form.ShowDialog();
        });
        // Windows Forms needs a single-threaded apartment for its dialogs.
        UI.SetApartmentState(ApartmentState.STA);
        UI.Start();
        Assert.True(Shown.WaitOne(30000), "dialog shown");
    }

    public T Control<T>(string name)
    {
        // Reads a private designer field by name; the cast fails if the control is of another
        // type.
        return (T)typeof(SupportForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
    }

    public void Fill(string user, string email, string text, int type)
    {
        // Invoke runs the changes on the dialog's thread and returns when they are done.
        Form.Invoke(new Action(() =>
        {
            Control<TextBox>("tbUsername").Text = user;
            Control<TextBox>("tbEmail").Text = email;
            Control<TextBox>("tbSupportText").Text = text;
            Control<ComboBox>("ddlType").SelectedIndex = type;
        }));
    }

    public void Click(string button)
    {
        // BeginInvoke is used because the click may open a modal message box, which would keep a
        // synchronous Invoke from returning.
        Form.BeginInvoke(new Action(() => Control<Button>(button).PerformClick()));
    }

    /// <summary>
    /// Waits for the message box that the last click opened, closes it, and gives its text.
    /// </summary>
    public string CloseMessageBox()
    {
        Form box = null;
        // Any visible open form other than the dialog is taken to be the message box.
        Harness.Wait(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible)) != null, "message box");
        // Its text is gathered from the box's private string fields, joined by spaces.
        string text = string.Join(" ", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
        box.Invoke(new Action(box.Close));
        Harness.Wait(() => !Application.OpenForms.Cast<Form>().Contains(box), "message box closed");
        return text;
    }

    /// <summary>
    /// Returns false if the dialog thread is still running after 30 seconds.
    /// </summary>
    public bool WaitClosed()
    {
        return UI.Join(30000);
    }
}

/// <summary>
/// Shares the Harness fixture of the "service" collection, which supplies the proxy port and the
/// data folder.
/// </summary>
[Collection("service")]
public class SupportFormTests
{
    readonly Harness H;

    public SupportFormTests(Harness harness)
    {
        H = harness;
    }

    [Fact]
    public void Create_RefusesBadFieldsThenClosesWithOK()
    {
        var dialog = new DialogDriver();
        dialog.Fill("player", "bad-address", "it will not download", 1);
        dialog.Click("btnCreate");
        Assert.Contains("valid email", dialog.CloseMessageBox());
        dialog.Fill("player", "player@mail.example", "short", 1);
        dialog.Click("btnCreate");
        Assert.Contains("describe your problem", dialog.CloseMessageBox());
        // Index 0 of the type list counts as no type chosen.
        dialog.Fill("player", "player@mail.example", "it will not download", 0);
        dialog.Click("btnCreate");
        Assert.Contains("type of problem", dialog.CloseMessageBox());
        // After each refused click the dialog is still open.
        Assert.True(dialog.Form.Visible);
        dialog.Fill("player", "player@mail.example", "it will not download", 1);
        dialog.Click("btnCreate");
        Assert.True(dialog.WaitClosed());
        Assert.Equal(DialogResult.OK, dialog.Result);
        Assert.False(dialog.Form.ZipOnly);
    }

    [Fact]
    public void CancelAndZipButtons()
    {
        var dialog = new DialogDriver();
        dialog.Click("btnCancel");
        Assert.True(dialog.WaitClosed());
        Assert.Equal(DialogResult.Cancel, dialog.Result);

        dialog = new DialogDriver();
        dialog.Click("btnZip");
        Assert.True(dialog.WaitClosed());
        Assert.Equal(DialogResult.OK, dialog.Result);
        Assert.True(dialog.Form.ZipOnly);
    }

    [Fact]
    public void Translator_TableChangesTheDialogsLabels()
    {
        string table = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Translations.de.txt");
        // Each line is tab-separated, with the English text first and its German form second.
        File.WriteAllText(table, "Cancel\tAbbrechen\nUsername:\tBenutzername:\n");
        try
        {
            var dialog = new DialogDriver("de-DE");
            Assert.Equal("Abbrechen", dialog.Control<Button>("btnCancel").Text);
            Assert.Equal("Benutzername:", dialog.Control<Label>("label3").Text);
            // A text missing from the table stays in English.
            Assert.Equal("Make Log File Zip", dialog.Control<Button>("btnZip").Text);
            dialog.Click("btnCancel");
            Assert.True(dialog.WaitClosed());
        }
        finally { File.Delete(table); }
    }

    [Fact]
    public void CreateTicketWithAttachment_StoresCaseThroughProxyAndKeepsErrors()
    {
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + H.Port);
        WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
        Environment.SetEnvironmentVariable("http_proxy", null); // not for the processes of other tests
        string attachment = Path.Combine(H.DataDir, "log.zip");
        // The byte cast wraps, so the 300 bytes run 0..255 and then 0..43.
        File.WriteAllBytes(attachment, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());

        var dialog = new DialogDriver();
        // The & and + signs test that the user and email fields arrive unchanged; type 4 maps to
        // the download text checked below.
        dialog.Fill("Tom & Jerry+1", "player+tag@mail.example", "it will not download", 4);
        bool created = false;
        // The call touches controls, so it runs on the dialog's thread through Invoke.
        dialog.Form.Invoke(new Action(() => created = dialog.Form.CreateTicketWithAttachment(attachment, "extra info")));
        Assert.True(created);
        // Exactly one case folder must exist, so this test expects a fresh cases folder.
        string folder = Directory.GetDirectories(Path.Combine(H.DataDir, "cases")).Single();
        Assert.Equal(File.ReadAllBytes(attachment), File.ReadAllBytes(Path.Combine(folder, "attachment")));
        string fields = File.ReadAllText(Path.Combine(folder, "case.txt"));
        Assert.Contains("user: Tom & Jerry+1" + Environment.NewLine + "email: player+tag@mail.example", fields);
        Assert.Contains("Download had started but will not finish", fields);
        Assert.Contains("extra info", fields);

        dialog.Fill("", "player@mail.example", "it will not download", 4);
        // With an empty user name the ticket is refused and the error is kept in LastError.
        dialog.Form.Invoke(new Action(() => created = dialog.Form.CreateTicketWithAttachment(null, null)));
        Assert.False(created);
        Assert.StartsWith("ERROR", SupportForm.LastError);
        dialog.Click("btnCancel");
        Assert.True(dialog.WaitClosed());
    }
}
