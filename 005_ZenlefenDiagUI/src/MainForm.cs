using System.Drawing;
using System.Windows.Forms;

namespace Zenlefen.DiagUI
{
  /// <summary>
  /// The diagnostics program's main window, as far as its dialogs use it.
  /// </summary>
  public class MainForm : Form
  {
    private Translator Translator;

    /// <summary>
    /// Gives every control of the form whose designed font is not installed this window's font
    /// family, at the size and style it was designed with.
    /// </summary>
    public void FixupFont(Control control)
    {
      if (control.Font.Name != control.Font.OriginalFontName)
        control.Font = new Font(this.Font.FontFamily, control.Font.Size, control.Font.Style);
      foreach (Control child in control.Controls)
        this.FixupFont(child);
    }

    public Translator GetTranslator()
    {
      if (this.Translator == null)
        this.Translator = new Translator(System.Globalization.CultureInfo.CurrentUICulture);
      return this.Translator;
    }
  }
}
