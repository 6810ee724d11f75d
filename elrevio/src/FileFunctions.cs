/*
 * Splits one delimited record into fields. Characters join the current field, and a delimiter
 * outside quotes closes it. Each quote toggles the quoted state instead of being kept, except a
 * doubled quote inside quotes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace elrevio
{
    public class FileFunctions
    {
        public delegate void OnErrorDel(object sender, string errorText);

        /// <summary>
        /// Liest einen Datensatz mit Trennzeichen; Felder in Anführungszeichen dürfen das
        /// Trennzeichen, verdoppelte Anführungszeichen und Zeilenumbrüche enthalten. Kopfzeilen
        /// werden um Leerzeichen gekürzt.
        /// </summary>
        public static string[] GetCSVFileReaderColumns(StreamReader reader, char delimChar, bool isHeader)
        {
            List<string> columns = new List<string>();
            StringBuilder field = new StringBuilder();
            bool inQuotes = false;
            string line = reader.ReadLine() ?? "";

            while (true)
            {
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    // Example: "Bad ""N""" yields Bad "N"; i++ skips the second quote of the pair.
                    if (inQuotes && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                        inQuotes = !inQuotes;
                    else if (c == delimChar && !inQuotes)
                    {
                        columns.Add(field.ToString());
                        field.Clear();
                    }
                    else
                        field.Append(c);
                }

                // An open quote at line end continues the field on the next line, joined with \n;
                // at end of stream the open field is kept as it stands.
                if (!inQuotes || reader.EndOfStream)
                    break;
                field.Append("\n");
                line = reader.ReadLine();
            }
            // The last field is always added, so n delimiters give n+1 columns and an empty line
            // gives one empty column.
            columns.Add(field.ToString());

            if (isHeader)
                return columns.ConvertAll(x => x.Trim()).ToArray();
            return columns.ToArray();
        }
    }
}
