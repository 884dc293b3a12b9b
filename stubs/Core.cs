// Stand-in for the X# runtime (XSharp.Core): strings, low-level files by handle, and the clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace XSharp.Core
{
    public static class Functions
    {
        internal static readonly IntPtr F_ERROR = new IntPtr(-1);
        internal static readonly Dictionary<IntPtr, FileStream> Handles = new Dictionary<IntPtr, FileStream>();
        private static int lastHandle;
        private static uint lastError;

        public static string Chr(uint code) => ((char)code).ToString();

        public static string AllTrim(string text) => text.Trim(' ');

        /// <summary>The existing file whose name matches without regard to case, else the name as given.</summary>
        internal static string Resolve(string file)
        {
            if (File.Exists(file)) return file;
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            string name = Path.GetFileName(file);
            return Directory.EnumerateFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) ?? file;
        }

        /// <summary>Mode 0 reads, 1 writes, 2 reads and writes.</summary>
        public static IntPtr FOpen(string file, uint mode)
        {
            // Only the two access bits of mode are used, and every file opens with
            // FileShare.ReadWrite. X# FOpen also takes sharing flags such as FO_EXCLUSIVE in mode.
            FileAccess access = (mode & 3) == 0 ? FileAccess.Read : (mode & 3) == 1 ? FileAccess.Write : FileAccess.ReadWrite;
            return Open(file, FileMode.Open, access);
        }

        public static IntPtr FCreate(string file) => Open(file, FileMode.Create, FileAccess.ReadWrite);

        private static IntPtr Open(string file, FileMode fileMode, FileAccess access)
        {
            try
            {
                FileStream stream = new FileStream(Resolve(file), fileMode, access, FileShare.ReadWrite);
                IntPtr handle = new IntPtr(++lastHandle);
                Handles[handle] = stream;
                lastError = 0;
                return handle;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                lastError = (uint)e.HResult & 0xFFFF;
                return F_ERROR;
            }
        }

        /// <summary>Characters go to disk as single bytes (Latin-1).</summary>
        public static uint FWrite(IntPtr handle, string text)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            Handles[handle].Write(bytes);
            lastError = 0;
            return (uint)bytes.Length;
        }

        public static bool FClose(IntPtr handle)
        {
            if (!Handles.Remove(handle, out FileStream stream)) return false;
            stream.Dispose();
            lastError = 0;
            return true;
        }

        public static bool FErase(string file)
        {
            string path = Resolve(file);
            lastError = File.Exists(path) ? 0u : 2u;
            if (lastError == 0) File.Delete(path);
            return lastError == 0;
        }

        public static uint FError() => lastError;

        /// <summary>Seconds since midnight, to hundredths.</summary>
        public static double Seconds() => Math.Floor(DateTime.Now.TimeOfDay.TotalSeconds * 100) / 100;

        public static string Time() => DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
