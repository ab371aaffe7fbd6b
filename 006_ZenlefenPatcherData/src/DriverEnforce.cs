/*
 * Describes one driver version rule, stored as six '^'-separated fields: an identifier, a display
 * name, a comparison type, a registry or file location, a version and a URL. ToString writes the
 * fields in that order and Parse reads them back in the same order, so the two must stay in step.
 * MeetsRule compares a reported version string with the rule's version part by part and then
 * applies the comparison type. ErrorString builds the message shown when a rule is not met.
 */
using System;
using System.Text;

namespace Zenlefen.Patcher.Data
{
    public class DriverEnforce
    {
        public const string SEPARATOR = "^";
        /// <summary>
        /// ToString writes these members by name and Enum.Parse reads the name back, so renaming a
        /// member makes rules stored under the old name unreadable.
        /// </summary>
        public enum TYPE { GreaterOrEqual, Equal, NotEqual };

        public string Code;
        public string Name;
        public TYPE Type;
        public string RegistryOrFile;
        public string Version;
        public string URL;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Code);
            sb.Append(SEPARATOR);
            sb.Append(Name);
            sb.Append(SEPARATOR);
            sb.Append(Type);
            sb.Append(SEPARATOR);
            sb.Append(RegistryOrFile);
            sb.Append(SEPARATOR);
            sb.Append(Version);
            sb.Append(SEPARATOR);
            sb.Append(URL);
            return sb.ToString();
        }

        public string ErrorString
        {
            get
            {
                string prob = "Your version does not match v";
                if (Type == TYPE.GreaterOrEqual)
                    prob = "Your version is not at least v";
                else if (Type == TYPE.NotEqual)
                    prob = "Your version is the known bad number v";
                return String.Format(
                    "The system has found a potential version problem with {0}.\r\n" +
                    "{1} {2}.\r\nPlease see the following URL for updated versions {3}",
                    Name, prob, Version, URL);
            }
        }

        public static DriverEnforce Parse(string s)
        {
            // Needs at least six fields or the indexing below throws, and extra fields are
            // ignored. Enum.Parse is case-sensitive and throws on an unknown type name. Field text
            // must not contain '^'.
            string[] bits = s.Split(SEPARATOR.ToCharArray());
            DriverEnforce de = new DriverEnforce();
            de.Code = bits[0];
            de.Name = bits[1];
            de.Type = (TYPE)Enum.Parse(typeof(TYPE), bits[2]);
            de.RegistryOrFile = bits[3];
            de.Version = bits[4];
            de.URL = bits[5];
            return de;
        }

        public bool MeetsRule(string actualVersion)
        {
            // A null version fails every rule type, NotEqual included.
            if (actualVersion == null)
                return false;
            int cmp;
            if (actualVersion == Version)
                cmp = 0;
            else
            {
                string temp = actualVersion.Contains(" ") ? actualVersion.Substring(0, actualVersion.IndexOf(" ")) : actualVersion;
                string[] actuals = temp.Split('.');
                string[] versions = Version.Split('.');
                cmp = 0;
                int idx;
                for (
                    idx = 0;
                    idx < Math.Min(actuals.Length, versions.Length);
                    idx++)
                {
                    int a, v;
                    // Parts that are both numbers compare numerically, so 10 is greater than 9. If
                    // either part is not a number, the two compare as strings.
                    if (int.TryParse(actuals[idx], out a) &&
                        int.TryParse(versions[idx], out v))
                        cmp = a.CompareTo(v);
                    else
                        cmp = actuals[idx].CompareTo(versions[idx]);
                    if (cmp != 0)
                        break;
                }
                int part;
                // all irrelaveant 0 .# .# .#
                if (cmp == 0 && actuals.Length > versions.Length)
                {
                    for (int num = idx; num < actuals.Length; num++)
                        if (!int.TryParse(actuals[num], out part) || part != 0)
                            cmp = 1;
                }
                // all irrelevant .# .# .#.0
                else if (cmp == 0 && versions.Length > actuals.Length)
                {
                    for (int num = idx; num < versions.Length; num++)
                        if (!int.TryParse(versions[num], out part) || part != 0)
                            cmp = -1;
                }
            }

            return (Type == TYPE.Equal && cmp == 0) ||
                   (Type == TYPE.NotEqual && cmp != 0) ||
                   (Type == TYPE.GreaterOrEqual && cmp >= 0);
        }
    }
}
