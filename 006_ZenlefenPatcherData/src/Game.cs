/*
 * Holds a game's ID, name and icon, with the icon kept as PNG bytes so the object can be
 * serialized. The Icon getter turns those bytes into an Image by writing them to a per-ID file in
 * the temp folder and loading that file, and the setter goes the other way. DeleteAllOldIconFiles
 * clears those temp files. FindByID does a linear lookup, and Hash folds a list of games into one
 * 64-bit value.
 */
using System;
using System.Collections.Generic;
using Zenlefen.Utilities;
using Zenlefen.Utilities.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Drawing;

namespace Zenlefen.Patcher.Data
{
    [Serializable]
    public class Game
    {

        private const string CON_TEMP_FILE = "HRLPICON.png";

        public int ID;
        public string Name;
        public byte[] IconBytes;

        private Image _Icon = null;

        public static void DeleteAllOldIconFiles()
        {
            // Matches each '<ID>HRLPICON.png' file that the Icon property writes. A file that
            // can't be deleted, for example one still held by a loaded Image, is skipped.
            string[] files = Directory.GetFiles(Path.GetTempPath(), "*" + CON_TEMP_FILE);
            foreach (string file in files)
            {
                try
                {
                    ZenlefenUtils.DeleteFileIgnoreRO(file);
                }
                catch { }
            }
        }

        public Image Icon
        {
            get
            {
                if (_Icon == null)
                {
                    if (IconBytes == null)
                        return null;
                    // The image is loaded once and cached. Changing IconBytes directly is not seen
                    // here until the setter clears the cache.
                    string path = Path.GetTempPath() + "/" + ID + CON_TEMP_FILE;
                    ZenlefenUtils.WriteBytesToFile(path, IconBytes);
                    _Icon = Image.FromFile(path);
                }
                return _Icon;
            }
            set
            {
                string path = Path.GetTempPath() + "/" + ID + CON_TEMP_FILE;
                // The image the getter loaded holds this file open, so it is released before the
                // file is rewritten; the next get loads the new icon.
                if (_Icon != null && _Icon != value)
                    _Icon.Dispose();
                _Icon = null;
                value.Save(path, ImageFormat.Png);
                // IconBytes is read back from the saved file, so it holds the PNG encoding
                // whatever format value was in.
                IconBytes = ZenlefenUtils.ReadFileBytes(path);
            }
        }

        public static Game FindByID(int id, IEnumerable<Game> games)
        {
            foreach (Game g in games)
                if (g.ID == id)
                    return g;
            return null;
        }

        public static ulong Hash(IEnumerable<Game> games)
        {
            ulong hash = 1;
            foreach (Game g in games)
            {
                int rot = 1;
                // The result depends on order. For each game the running value is forced odd and
                // multiplied by 2*ID-1; for example, ID 3 on the start value 1 gives 5. Products
                // over the name and icon bytes are then XORed in, and overflow wraps.
                hash = (hash | 1ul) * (ulong)((g.ID << rot) - 1);

                ulong subhash = 1;
                for (int idx = 0; idx < g.Name.Length; idx++)
                    subhash *= (ulong)(g.Name[idx] + idx) | 1ul;
                hash ^= subhash;

                if (g.IconBytes != null)
                {
                    subhash = 1;
                    for (int idx = 0; idx < g.IconBytes.Length; idx++)
                        subhash *= (ulong)(g.IconBytes[idx] + idx) | 1ul;
                    hash ^= subhash;
                }
            }
            return hash;
        }
    }
}
