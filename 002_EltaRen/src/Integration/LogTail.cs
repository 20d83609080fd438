using System;
using System.IO;
using System.Text;

namespace EltaRen.Integration
{
    /// <summary>
    /// Reads what a log that another process keeps writing has gained, whole lines only.
    /// </summary>
    internal static class LogTail
    {
        /// <summary>
        /// Reads from <paramref name="position"/> up to <paramref name="length"/> and returns the text
        /// up to the last newline, moving the position past it. Returns null, with the position
        /// unchanged, when no whole line was added; a partially written line is read whole next time.
        /// </summary>
        public static string ReadCompleteLines(string path, ref long position, long length)
        {
            byte[] buffer = new byte[length - position];
            int filled = 0;
            // FileShare.ReadWrite is needed because the writer keeps the log open.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(position, SeekOrigin.Begin);
                while (filled < buffer.Length)
                {
                    int n = fs.Read(buffer, filled, buffer.Length - filled);
                    if (n <= 0) break;
                    filled += n;
                }
            }
            int consumed = filled == 0 ? 0 : Array.LastIndexOf(buffer, (byte)'\n', filled - 1) + 1;
            if (consumed == 0) return null;
            position += consumed;
            return Encoding.UTF8.GetString(buffer, 0, consumed);
        }
    }
}
