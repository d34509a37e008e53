/*
 * Reads a CSV file into rows of fields. A quoted field may hold commas, doubled quotes and line
 * breaks; rows keep however many fields they have, so callers skip short ones.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CSVLib
{
    public static class CSV
    {
        /// <summary>
        /// Reads the whole file into one string before parsing; encodingName goes to
        /// Encoding.GetEncoding, and the true argument lets a byte order mark at the start override
        /// it.
        /// </summary>
        public static List<string[]> ReadFromFile(string filePath, bool skipHeader, string encodingName)
        {
            var rows = new List<string[]>();
            string text;
            using (var reader = new StreamReader(filePath, Encoding.GetEncoding(encodingName), true))
            {
                text = reader.ReadToEnd();
            }

            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        // Inside quotes a doubled quote stands for one quote character and i skips
                        // its second half, so "a""b" becomes a"b.
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        // A lone quote only ends quoting and the field stays open, so in "ab"c the
                        // c joins it and the field reads abc.
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    // A quote opens quoting anywhere in a field, not only at its start, and the
                    // quote itself is not kept.
                    quoted = true;
                }
                else if (c == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    // CR LF counts as one break, while a lone CR or a lone LF also ends a row; an
                    // empty line gives a row with one empty field.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row.ToArray());
                    row.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            // Closes a last row that has no trailing break; text that ends in a break adds nothing
            // here.
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row.ToArray());
            }

            // The header is the first parsed row, which may cover several text lines when a quoted
            // field holds breaks.
            if (skipHeader && rows.Count > 0)
            {
                rows.RemoveAt(0);
            }
            return rows;
        }
    }
}
