// Stand-in for the X# runtime (XSharp.RT): FSeek, Str, dates, and the work areas the DBFCDX driver
// serves, selected by alias.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace XSharp.RT
{
    public static class Functions
    {
        private static readonly Dictionary<uint, WorkArea> areas = new Dictionary<uint, WorkArea>();
        private static readonly Stack<uint> pushed = new Stack<uint>();
        private static uint current = 1;

        private static WorkArea Area => areas[current];

        public static void __InitModule() { }

        /// <summary>Closes every area still open.</summary>
        public static void __ExitModule()
        {
            foreach (uint number in areas.Keys.ToList())
            {
                current = number;
                DbCloseArea();
            }
        }

        /// <summary>Origin 0 is the start, 1 the current position, 2 the end.</summary>
        public static long FSeek(params __Usual[] a) => Core.Functions.Handles[(IntPtr)a[0].Value].Seek(Convert.ToInt64(a[1].Value), (SeekOrigin)(int)a[2]);

        /// <summary>Right-aligned in length, decimals 0 when not given; * repeated when it does not fit.</summary>
        public static string Str(params __Usual[] a)
        {
            int length = (int)a[1];
            string text = Convert.ToDouble(a[0].Value).ToString("F" + (a.Length > 2 ? (int)a[2] : 0), CultureInfo.InvariantCulture);
            return text.Length > length ? new string('*', length) : text.PadLeft(length);
        }

        public static DateTime Today() => DateTime.Today;

        public static string DToC(DateTime date) => date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

        /// <summary>{file, structure, driver, lNew, alias}</summary>
        public static bool DbCreate(params __Usual[] a)
        {
            WorkArea.Create(Core.Functions.Resolve((string)a[0]), ((__Array)a[1].Value).Items);
            return !(bool)a[3].Value || DbUseArea(true, a[2], a[0], a[4], false, false);
        }

        /// <summary>The number of the area with this alias, 0 when there is none.</summary>
        public static uint Select(params __Usual[] a) => areas.FirstOrDefault(p => p.Value.Alias == ((string)a[0]).ToUpperInvariant()).Key;

        /// <summary>{lNewArea, driver, file, alias, lShared, lReadOnly}</summary>
        public static bool DbUseArea(params __Usual[] a)
        {
            if ((bool)a[0].Value)
            {
                for (current = 1; areas.ContainsKey(current); current++) { }
            }
            else
            {
                DbCloseArea();
            }
            // The read-only flag in a[5] is not passed on, so the table always opens for reading
            // and writing. X# opens it read-only when that flag is true.
            areas[current] = new WorkArea(Core.Functions.Resolve((string)a[2]), ((string)a[3]).ToUpperInvariant(), (bool)a[4].Value);
            return true;
        }

        public static void __pushWorkarea(string alias)
        {
            uint number = Select(alias);
            if (number == 0) throw new InvalidOperationException("Alias not found: " + alias);
            pushed.Push(current);
            current = number;
        }

        public static void __popWorkarea() => current = pushed.Pop();

        public static T __AreaEval<T>(string alias, Func<T> action)
        {
            __pushWorkarea(alias);
            try
            {
                return action();
            }
            finally
            {
                __popWorkarea();
            }
        }

        public static bool DbCloseArea()
        {
            if (!areas.TryGetValue(current, out WorkArea area)) return false;
            area.Close();
            return areas.Remove(current);
        }

        public static bool DbAppend(params __Usual[] a) => Area.Append();

        public static __Usual FieldPut(uint position, __Usual value) => Area.Put(position, value);

        public static __Usual __FieldGet(string name) => Area.Get(name);

        public static __Usual __FieldGetWa(string alias, string name) => __AreaEval(alias, () => __FieldGet(name));

        public static bool DbCommit() => Area.Commit();

        public static uint RecNo() => Area.RecNo;

        /// <summary>{bag, tag, keyExpression, keyBlock}</summary>
        public static bool OrdCreate(params __Usual[] a) => Area.CreateOrder((string)a[0], (string)a[1], (string)a[2], (Codeblock)a[3].Value);

        /// <summary>{tag name, or 0 for record order}; returns the tag that had the focus.</summary>
        public static string OrdSetFocus(params __Usual[] a) => Area.SetFocus(a[0].Value as string);

        /// <summary>{key, softSeek}</summary>
        public static bool DbSeek(params __Usual[] a) => Area.Seek((string)a[0]);

        public static bool DbGoTop() => Area.GoTop();

        /// <summary>
        /// With no argument this throws. X# DbSkip skips one record when the count is left out.
        /// </summary>
        public static bool DbSkip(params __Usual[] a) => Area.Skip((int)a[0]);

        public static bool Eof() => Area.Eof;

        public static bool RLock() => Area.Lock();

        public static bool DbUnLock() => Area.Unlock();
    }
}
