/*
 * Reads a delimited text file one row at a time into a dictionary keyed by column name. When a
 * header is expected, the constructor opens the file and reads the first line into upper-cased
 * keys. Without a header, the first ReadLine call builds keys F0, F1 and so on from that row's
 * column count. Every ReadLine call overwrites the values in the same shared dictionary, which
 * callers then read through RowData or GetColumnValue. Missing headers and column count mismatches
 * are reported through OnError, and Dispose, Close and the finalizer all release the stream.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static elrevio.FileFunctions;

namespace elrevio
{
    public class TxtFileReader : IDisposable
    {
        string FFileName = "";
        char FDelimChar = ';';
        Boolean FWithHeader = true;
        FileStream FStream = null;
        StreamReader FReader = null;

        /// <summary>
        /// Counts every line consumed, including the header line, so with a header the first data
        /// row is reported as row 2.
        /// </summary>
        int FRowCount = 0;

        Encoding fFileEncoding = Encoding.ASCII;
        /// <summary>
        /// Reused for every row, so values from the previous ReadLine are overwritten rather than
        /// kept.
        /// </summary>
        Dictionary<String, String> FRow = new Dictionary<string, string>();
        List<string> fHeader;
        public event FileFunctions.OnErrorDel OnError;
        public TxtFileReader(string FileName, Char DelimChar, bool WithHeader)
        {
            FFileName = FileName;
            this.FDelimChar = DelimChar;
            this.FWithHeader = WithHeader;

            Init();
        }
        public TxtFileReader(string FileName, Char DelimChar, bool WithHeader, Encoding FileEncoding)
        {
            FFileName = FileName;
            this.FDelimChar = DelimChar;
            this.FWithHeader = WithHeader;
            this.fFileEncoding = FileEncoding;

            Init();
        }

        /// <summary>
        /// Dispose calls GC.SuppressFinalize, so this finalizer only runs when the reader was never
        /// disposed.
        /// </summary>
        ~TxtFileReader()
        {
            Dispose();
        }
        public void Dispose()
        {
            CloseFile();
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Zugriff auf den Pfad der gewählten Datei
        /// </summary>
        public string FileName
        {
            get
            {
                return FFileName;
            }
        }
        /// <summary>
        /// Zugriff auf das Zeichen, die zum Trennen der einzelnen Datenfeder verwendet wird.
        /// </summary>
        public char DelimChar
        {
            get { return FDelimChar; }
        }
        /// <summary>
        /// Gibt an, ob die Datei einen Header vu den einzelnen Spalten enthält.
        /// </summary>
        public Boolean WithHeader
        {
            get
            {
                return FWithHeader;
            }
        }
        /// <summary>
        /// Gibt den Header der Datei zurück.
        /// </summary>
        public List<string> Header
        {
            get { return fHeader; }
        }
        /// <summary>
        /// Zerif auf die aktuelle Zeile
        /// </summary>
        public int CurrentRow
        {
            get
            {
                return FRowCount;
            }
        }
        /// <summary>
        /// Gibt die Länge der gesamten Datei in Bytes zurück
        /// </summary>
        public long FileSize
        {
            // Returns -1 once the file has been closed, because CloseFile sets FStream to null.
            get
            {
                if (FStream!=null)
                {
                    return FStream.Length;
                }
                return -1;
            }
        }
        /// <summary>
        /// Gibt die aktuelle Position im Dateistream zurück.
        /// </summary>
        public long FilePos
        {
            get
            {
                if (FStream!=null)
                {
                    return FStream.Position;
                }
                return -1;
            }
        }
        /// <summary>
        /// Gibt den aktuellen Dictionary mit den Feldern zurück.
        /// </summary>
        public Dictionary<String, String> RowData
        {
            get { return FRow; }
        }

        private void CloseFile()
        {
            if (FReader != null)
            {
                FReader.Close();
            }
            if (FStream != null)
            {
                FStream.Close();
            }

            FReader = null;
            FStream = null;


            GC.Collect();
        }
        private void Init()
        {
            // Closes a stream that is already open before a new one replaces it.
            if (FStream != null)
            {
                CloseFile();
            }
            FStream = new FileStream(FFileName, FileMode.Open, FileAccess.Read);
            FReader = new StreamReader(FStream, fFileEncoding);

            FRow.Clear();
            if (FWithHeader)
            {
                if (FReader.EndOfStream == false)
                {
                    String[] fData = GetCSVFileReaderColumns(FReader, FDelimChar, true);
                    FRowCount++; // Eine Zeile gelesen..
                    foreach (string fRowData in fData)
                    {
                        // Dictionary.Add throws on duplicate keys, so header names that differ
                        // only in case, such as "id" and "ID", fail here.
                        FRow.Add(fRowData.ToUpper(), "");
                    }
                    fHeader = FRow.Keys.ToList();
                }
                else
                {
                    // An empty file leaves fHeader null, but ReadLine then returns false at
                    // EndOfStream before it uses fHeader.
                    HandleError(string.Format("Die Datei {0} enthält keinen Header.", Path.GetFileName(FFileName)));
                }
            }

        }
        private void HandleError(string ErrorText)
        {
            if (OnError!=null)
            {
                OnError(this, ErrorText);
            }
        }
        /// <summary>
        /// Diese Methode lädt die nächste Zeile und schreibt die Werte in die Key/Value - List"
        /// </summary>
        public bool ReadLine()
        {
            if (FReader==null)
            {
                return false;
            }
            if (FReader.EndOfStream)
            {
                return false;
            }
            string[] fData = GetCSVFileReaderColumns(FReader, FDelimChar, false);
            FRowCount++;

            // Runs only on the first row of a headerless file; a row with three columns creates
            // the keys F0, F1 and F2, which later rows reuse.
            if (FRowCount==1 & !FWithHeader)
            {
                for (int fIdx = 0; fIdx < fData.Length; fIdx++)
                {
                    FRow.Add(String.Format("F{0}", fIdx), null);                    
                }
                fHeader = FRow.Keys.ToList();
            }

            // The mismatch is only reported and the row is still mapped below; the expected count
            // in the message is FRow.Count, which equals the header length.
            if (FWithHeader && Header.Count != fData.Length)
            {
                HandleError(string.Format("Die Zeile {0} der Datei {1} enthält {2} Spalten statt {3}", FRowCount, Path.GetFileName(FFileName), fData.Length, FRow.Count));
            }

            int fIndex = 0;
            // Maps columns by position against the header; columns past the header are dropped and
            // missing ones become "". For example, header A;B;C and row "1;2" give C = "".
            foreach (string fH in fHeader)
            {
                FRow[fH] = fIndex < fData.Length ? fData[fIndex] : "";
                fIndex++;
            }
            return true;
        }
        /// <summary>
        /// Diese Methode gibt den Wert der Spalte zurück.
        /// </summary>
        /// <param name="ColumnName">Header der Spalte in Groß schreiben</param>
        public string GetColumnValue(string ColumnName)
        {
            string fRet = "";
            if (FWithHeader)
            {
                // The name must match the upper-cased key exactly, and an unknown name throws
                // KeyNotFoundException.
                fRet = FRow[ColumnName];
            } else
            {
                throw new Exception("TxtFileReader wurde ohne Header konfiguriert.");
            }
            return fRet;
        }
        public string GetColumnValue(int ColumnIndex)
        {
            // Resolves the index through the key order, and an index outside the column range
            // throws ArgumentOutOfRangeException.
            return FRow[FRow.Keys.ElementAt(ColumnIndex)];
        }
        /// <summary>
        /// Diese Methode schließt die Textdatei.
        /// </summary>
        public void Close()
        {
            // After closing, ReadLine returns false and FileSize and FilePos return -1.
            CloseFile();
        }
    }
}
