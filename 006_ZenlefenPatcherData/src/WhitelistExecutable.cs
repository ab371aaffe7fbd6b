using System;
using System.Linq;
using System.Text;

namespace Zenlefen.Patcher.Data
{
    /// <summary>
    /// The constructor stores Filename and Version lower-cased, but the public setters store
    /// whatever they are given, so lowered values hold only after construction.
    /// </summary>
    [Serializable]
    public class WhitelistExecutable
    {
        #region Properties

        /// <summary>
        /// The executable name. Assume all lower case and no path 
        /// information will be included, for simplicity.
        /// </summary>
        public String Filename { get; set; }

        /// <summary>
        /// The minimum allowed size of the executable on disk.
        /// </summary>
        public Int64? MinLength { get; set; }

        /// <summary>
        /// The maximum size of the executable on disk.
        /// </summary>
        public Int64? MaxLength { get; set; }

        /// <summary>
        /// This is the exact version of the executable to allow.
        /// </summary>
        public String Version { get; set; }

        /// <summary>
        /// The minimum amount of memory the executable could get to while alive.
        /// </summary>
        public Int64? MinMemory { get; set; }

        /// <summary>
        /// The maximum amount of memory the executable could get to while alive.
        /// </summary>
        public Int64? MaxMemory { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the WhitelistExecutable class.
        /// </summary>
        /// <param name="_filename">The filename of the executable. No path informatino please.</param>
        /// <param name="_minLength">The minimum allowed length of the file on disk.</param>
        /// <param name="_maxLength">The maximum allowed length of the file on disk.</param>
        /// <param name="_version">The required version of the executable. No whitespace please.</param>
        /// <param name="_minMemory">The minimum amount of memory the exe could currently be using.</param>
        /// <param name="_maxMemory">The maximum amount of memory the exe could currently be using.</param>
        public WhitelistExecutable(String _filename, Int64? _minLength, Int64? _maxLength, 
            String _version, Int64? _minMemory, Int64? _maxMemory)
        {
            // Null and empty both end as null, and any other name is lowered, so a name compared
            // against Filename has to be lowered too.
            Filename = String.IsNullOrEmpty(_filename) ? null : _filename.ToLower();
            // The bounds are stored as given. Nothing here checks that a minimum stays at or below
            // its maximum.
            MinLength = _minLength;
            MaxLength = _maxLength;
            // Version is lowered as well, so any letters in it lose their case; an empty version
            // is stored as null.
            Version = String.IsNullOrEmpty(_version) ? null : _version.ToLower();
            MinMemory = _minMemory;
            MaxMemory = _maxMemory;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Puts together a string_representation of this class's info for logging.
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            // For example, notepad.exe with length 100 to 200 and no version or memory bounds
            // prints "notepad.exe 100 200 NULL -1 -1". An unset bound prints -1, which reads the
            // same as a bound of -1.
            StringBuilder builder = new StringBuilder();

            builder.Append((Filename != null ? Filename : "NULL"));
            builder.Append(" ");
            builder.Append((this.MinLength.HasValue ? this.MinLength : -1));
            builder.Append(" ");
            builder.Append((this.MaxLength.HasValue ? this.MaxLength : -1));
            builder.Append(" ");
            builder.Append((this.Version != null ? Version : "NULL"));
            builder.Append(" ");
            builder.Append((this.MinMemory.HasValue ? this.MinMemory : -1));
            builder.Append(" ");
            builder.Append((this.MaxMemory.HasValue ? this.MaxMemory : -1));

            return builder.ToString();
        }

        #endregion
    }
}
