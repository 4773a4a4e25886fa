/*
 * Appends timestamped error entries to log.txt in a DocScan\Log folder under the temp directory.
 * The folder is created on demand, and each call opens, writes and closes the file, so no handle
 * stays open between calls.
 */
namespace ConfigDocScan
{
    using System;
    using System.IO;
    using System.Text;

    public class Log
    {
        private static string docScanPath = Path.Combine(Path.GetTempPath(), "DocScan");
        private static string logpath = Path.Combine(docScanPath, "Log");

        public static void Error(string mensaje)
        {
            if (!Directory.Exists(logpath))
            {
                Directory.CreateDirectory(logpath);
            }

            // Each entry is one CRLF-terminated line in local time, such as "yyyy/MM/dd
            // HH:mm:ss.fff : message".
            mensaje = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} : {1}\r\n", DateTime.Now, mensaje);
            byte[] encodedText = Encoding.UTF8.GetBytes(mensaje);

            using (FileStream sourceStream = new FileStream(
                Path.Combine(logpath, "log.txt"),
                FileMode.Append, FileAccess.Write, FileShare.Write,
                bufferSize: 4096, useAsync: true))
            {
                // BeginWrite is handed straight to EndWrite, so the call blocks until the bytes
                // are written, even though the stream was opened for async use.
                sourceStream.EndWrite(sourceStream.BeginWrite(encodedText, 0, encodedText.Length, null, null));
                sourceStream.Flush();
            }
        }
    }
}
