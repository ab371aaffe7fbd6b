using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Zenlefen.DiagUI
{
  /// <summary>
  /// Gives an English text in the user's language, from Translations.LANG.txt beside the program
  /// (LANG the culture's two-letter code; UTF-8, one entry a line: the English text, a tab, the
  /// translation). Without a table, or an entry, the text stays as it is.
  /// </summary>
  public class Translator
  {
    private readonly Dictionary<string, string> Table = new Dictionary<string, string>();

    public Translator(CultureInfo culture)
    {
      string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Translations." + culture.TwoLetterISOLanguageName + ".txt");
      if (!File.Exists(file))
        return;
      foreach (string line in File.ReadAllLines(file))
      {
        string[] parts = line.Split('\t');
        if (parts.Length == 2)
          this.Table[parts[0]] = parts[1];
      }
    }

    public string this[string english]
    {
      get
      {
        string translated;
        return this.Table.TryGetValue(english, out translated) ? translated : english;
      }
    }
  }
}
