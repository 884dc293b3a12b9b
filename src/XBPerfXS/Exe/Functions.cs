/*
 * Benchmarks a DBF table with a CDX index file. It appends 50,000 records, builds three indexes,
 * then seeks, updates, and reads sequentially and by index, timing each phase with Seconds() and
 * writing each result to the console and a log file. Every table operation is wrapped in a
 * __pushWorkarea/__popWorkarea pair on the XBPERF alias. The table is reopened between phases:
 * shared for data work and non-shared for index creation. SourceCodeblock turns a lambda into the
 * key codeblock that OrdCreate evaluates.
 */
using System;
using XSharp;

namespace XBPerfXS.Exe
{
    public static class Functions
    {
        /// <summary>
        /// The phases must run in this order: appends fill the table, the indexes are built from
        /// those records, and the seek, update and index-read passes depend on ORDER2. The finally
        /// block shuts the runtime down even if a phase or InitializeRuntime throws.
        /// </summary>
        public static void Start()
        {
            string cFIELD3;
            uint i, j;
            uint k, kTotal;
            int l;
            uint n;
            string cInfo, cCRLF;
            VO.Console oConsole;
            IntPtr hFileLog;
            try
            {
                Module1.InitializeRuntime();
                oConsole = new VO.Console(false);
                oConsole.WriteLine("XBPerf - measure the xBase performance. (c) Jan Example 1994-2010");

                // n is the record count for every phase, the modulus for seek keys, and the base
                // for FIELD1 values.
                n = 50000u;
                cFIELD3 = "";
                // Builds a 100-character filler from character codes 33 through 132, which is
                // exactly the width of FIELD3; every record gets this same value.
                for (j = 1u; j <= 100u; j = checked(j + 1u))
                {
                    cFIELD3 += XSharp.Core.Functions.Chr(checked(j + 32u));
                }
                cCRLF = "\r\n";

                // If FError reports that the open failed, a new log is created. Otherwise FSeek
                // repositions the existing handle before anything is written.
                hFileLog = XSharp.Core.Functions.FOpen("XBPerf.log", 2u);
                if (XSharp.Core.Functions.FError() != 0u)
                {
                    hFileLog = XSharp.Core.Functions.FCreate("XBPerf.log");
                }
                else
                {
                    XSharp.RT.Functions.FSeek(new __Usual[] { hFileLog, 0, 2 });
                }

                // Erase old files
                XSharp.Core.Functions.FErase("XBPERF.DBF");
                XSharp.Core.Functions.FErase("XBPERF.CDX");

                // Create a test file
                __Array aStruct = new __Array(new __Usual[] {
                    new __Array(new __Usual[] { "FIELD1", "C", 20, 0 }),
                    new __Array(new __Usual[] { "FIELD2", "N", 10, 0 }),
                    new __Array(new __Usual[] { "FIELD3", "C", 100, 0 })
                });

                // DbCreate leaves the new table open under the XBPERF alias, so the Select check
                // closes that area before DbUseArea opens it shared.
                XSharp.RT.Functions.DbCreate(new __Usual[] { "XBPerf.DBF", aStruct, "DBFCDX", true, "XBPERF" });
                if (XSharp.RT.Functions.Select(new __Usual[] { "XBPERF" }) > 0)
                {
                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.DbCloseArea();
                    XSharp.RT.Functions.__popWorkarea();
                }

                XSharp.RT.Functions.DbUseArea(new __Usual[] { true, "DBFCDX", "XBPerf.DBF", "XBPERF", true, false });

                // k marks the start of each timed phase and kTotal the start of the whole run. The
                // cast to uint drops fractional seconds, so each duration counts from the start of
                // that whole second.
                k = (uint)XSharp.Core.Functions.Seconds();
                kTotal = k;
                cInfo = "Start " + XSharp.RT.Functions.DToC(XSharp.RT.Functions.Today()) + " " + XSharp.Core.Functions.Time();
                XSharp.Core.Functions.FWrite(hFileLog, cCRLF + cInfo + cCRLF);
                oConsole.WriteLine(cInfo);
                // Each iteration appends one record, fills all three fields and commits, so the
                // timing includes one commit per record.
                for (i = 1u; i <= n; i = checked(i + 1u))
                {
                    // Append a blank record
                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.DbAppend(new __Usual[0]);
                    XSharp.RT.Functions.__popWorkarea();

                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    // FIELD1 holds two 10-wide numbers, 20 characters in total, which matches its
                    // width. For i = 1 and n = 50000 it is "         1" followed by "     49999".
                    XSharp.RT.Functions.FieldPut(1, XSharp.RT.Functions.Str(new __Usual[] { i, 10 }) + XSharp.RT.Functions.Str(new __Usual[] { checked(n - i), 10 }));
                    XSharp.RT.Functions.__popWorkarea();

                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.FieldPut(2, i);
                    XSharp.RT.Functions.__popWorkarea();

                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.FieldPut(3, cFIELD3);
                    XSharp.RT.Functions.__popWorkarea();

                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.DbCommit();
                    XSharp.RT.Functions.__popWorkarea();
                }

                // Str with width 10 and 2 decimals formats the elapsed seconds; AllTrim strips the
                // padding Str puts before n.
                cInfo = "Append of " + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(new __Usual[] { n, 10 })) + " records:" + XSharp.RT.Functions.Str(new __Usual[] { XSharp.Core.Functions.Seconds() - k, 10, 2 }) + " seconds";
                XSharp.Core.Functions.FWrite(hFileLog, cInfo + cCRLF);
                oConsole.WriteLine(cInfo);

                // Close "XBPerf"
                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                XSharp.RT.Functions.DbCloseArea();
                XSharp.RT.Functions.__popWorkarea();

                // The fifth argument is false, so the table is reopened non-shared for building
                // the indexes into XBPerf.CDX.
                XSharp.RT.Functions.DbUseArea(new __Usual[] { true, "DBFCDX", "XBPerf.DBF", "XBPERF", false, false });
                k = (uint)XSharp.Core.Functions.Seconds();

                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                // Each OrdCreate receives the key expression as text plus a SourceCodeblock that
                // computes the same key; the codeblock's ToString returns that text.
                XSharp.RT.Functions.OrdCreate(new __Usual[] { "XBPerf.CDX", "ORDER1", "FIELD1",
                    new __Usual(new SourceCodeblock(() => XSharp.RT.Functions.__FieldGet("FIELD1"), " {|| _FIELD->FIELD1 }")) });
                XSharp.RT.Functions.__popWorkarea();

                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                XSharp.RT.Functions.OrdCreate(new __Usual[] { "XBPerf.CDX", "ORDER2", "STR(FIELD2,10)",
                    new __Usual(new SourceCodeblock(() => XSharp.RT.Functions.Str(new __Usual[] { XSharp.RT.Functions.__FieldGet("FIELD2"), 10 }), " {|| Str(_FIELD->FIELD2, 10 ) }")) });
                XSharp.RT.Functions.__popWorkarea();

                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                // FIELD3 is identical in every record, so appending the 10-wide record number
                // makes each ORDER3 key distinct.
                XSharp.RT.Functions.OrdCreate(new __Usual[] { "XBPerf.CDX", "ORDER3", "FIELD3+STR(RECNO(),10)",
                    new __Usual(new SourceCodeblock(() => XSharp.RT.Functions.__FieldGet("FIELD3") + XSharp.RT.Functions.Str(new __Usual[] { XSharp.RT.Functions.RecNo(), 10 }), " {|| _FIELD->FIELD3 + Str( Recno(), 10 ) }")) });
                XSharp.RT.Functions.__popWorkarea();

                cInfo = "Reindex of " + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(new __Usual[] { n, 10 })) + " records:" + XSharp.RT.Functions.Str(new __Usual[] { XSharp.Core.Functions.Seconds() - k, 10, 2 }) + " seconds";
                XSharp.Core.Functions.FWrite(hFileLog, cInfo + cCRLF);
                oConsole.WriteLine(cInfo);

                // Close "XBPerf"
                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                XSharp.RT.Functions.DbCloseArea();
                XSharp.RT.Functions.__popWorkarea();

                // Reopen database
                XSharp.RT.Functions.DbUseArea(new __Usual[] { true, "DBFCDX", "XBPerf.DBF", "XBPERF", true, false });

                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                // ORDER2 keys are Str(FIELD2,10), so seek values must be 10-wide strings to match.
                XSharp.RT.Functions.OrdSetFocus(new __Usual[] { "ORDER2" });
                XSharp.RT.Functions.__popWorkarea();
                k = (uint)XSharp.Core.Functions.Seconds();
                for (i = 1u; i <= n; i = checked(i + 1u))
                {
                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    // The key is the current Seconds() value times n times i, reduced modulo n and
                    // formatted with width 10 and no decimals. The false argument is the soft-seek
                    // flag.
                    XSharp.RT.Functions.DbSeek(new __Usual[] { XSharp.RT.Functions.Str(new __Usual[] { XSharp.Core.Functions.Seconds() * n * i % n, 10, 0 }), false });
                    XSharp.RT.Functions.__popWorkarea();
                    // Reading FIELD3 after each seek makes the timed work include a field fetch
                    // from the located record.
                    cInfo = (string)XSharp.RT.Functions.__FieldGetWa("XBPERF", "FIELD3");
                }

                cInfo = "Seek of " + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(new __Usual[] { n, 10 })) + " records:" + XSharp.RT.Functions.Str(new __Usual[] { XSharp.Core.Functions.Seconds() - k, 10, 2 }) + " seconds";
                XSharp.Core.Functions.FWrite(hFileLog, cInfo + cCRLF);
                oConsole.WriteLine(cInfo);

                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                XSharp.RT.Functions.OrdSetFocus(new __Usual[] { "ORDER2" });
                XSharp.RT.Functions.__popWorkarea();
                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                XSharp.RT.Functions.DbGoTop();
                XSharp.RT.Functions.__popWorkarea();

                k = (uint)XSharp.Core.Functions.Seconds();
                // Eof is evaluated inside the XBPERF area through __AreaEval, so the loop test
                // does not depend on which area is currently selected.
                while (!XSharp.RT.Functions.__AreaEval<bool>("XBPERF", () => XSharp.RT.Functions.Eof()))
                {
                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    // The table is open shared, so each record is locked before FieldPut and
                    // released before the skip.
                    XSharp.RT.Functions.RLock();
                    XSharp.RT.Functions.__popWorkarea();

                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    // Writes FIELD1 in reverse of the append layout: with n = 50000, record 1
                    // becomes "     49999" followed by "         1". FIELD1 is not the ORDER2 key,
                    // so the write does not change the walk order.
                    XSharp.RT.Functions.FieldPut(1, XSharp.RT.Functions.Str(new __Usual[] { checked(n - XSharp.RT.Functions.RecNo()), 10 }) + XSharp.RT.Functions.Str(new __Usual[] { XSharp.RT.Functions.RecNo(), 10 }));
                    XSharp.RT.Functions.__popWorkarea();

                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.DbUnLock();
                    XSharp.RT.Functions.__popWorkarea();

                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.DbSkip(new __Usual[] { 1 });
                    XSharp.RT.Functions.__popWorkarea();
                }
                cInfo = "Update of " + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(new __Usual[] { n, 10 })) + " records:" + XSharp.RT.Functions.Str(new __Usual[] { XSharp.Core.Functions.Seconds() - k, 10, 2 }) + " seconds";
                XSharp.Core.Functions.FWrite(hFileLog, cInfo + cCRLF);
                oConsole.WriteLine(cInfo);

                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                // Order 0 clears the active index, so the loop below follows physical record
                // order.
                XSharp.RT.Functions.OrdSetFocus(new __Usual[] { 0 });
                XSharp.RT.Functions.__popWorkarea();
                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                XSharp.RT.Functions.DbGoTop();
                XSharp.RT.Functions.__popWorkarea();

                k = (uint)XSharp.Core.Functions.Seconds();
                while (!XSharp.RT.Functions.__AreaEval<bool>("XBPERF", () => XSharp.RT.Functions.Eof()))
                {
                    l = (int)XSharp.RT.Functions.__FieldGetWa("XBPERF", "FIELD2");
                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.DbSkip(new __Usual[] { 1 });
                    XSharp.RT.Functions.__popWorkarea();
                }
                cInfo = "Sequential read of " + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(new __Usual[] { n, 10 })) + " records:" + XSharp.RT.Functions.Str(new __Usual[] { XSharp.Core.Functions.Seconds() - k, 10, 2 }) + " seconds";
                XSharp.Core.Functions.FWrite(hFileLog, cInfo + cCRLF);
                oConsole.WriteLine(cInfo);

                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                // This is the same read loop as the sequential pass, but it walks in ORDER2 key
                // order.
                XSharp.RT.Functions.OrdSetFocus(new __Usual[] { "ORDER2" });
                XSharp.RT.Functions.__popWorkarea();
                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                XSharp.RT.Functions.DbGoTop();
                XSharp.RT.Functions.__popWorkarea();

                k = (uint)XSharp.Core.Functions.Seconds();
                while (!XSharp.RT.Functions.__AreaEval<bool>("XBPERF", () => XSharp.RT.Functions.Eof()))
                {
                    l = (int)XSharp.RT.Functions.__FieldGetWa("XBPERF", "FIELD2");
                    XSharp.RT.Functions.__pushWorkarea("XBPERF");
                    XSharp.RT.Functions.DbSkip(new __Usual[] { 1 });
                    XSharp.RT.Functions.__popWorkarea();
                }
                cInfo = "Index read of " + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(new __Usual[] { n, 10 })) + " records:" + XSharp.RT.Functions.Str(new __Usual[] { XSharp.Core.Functions.Seconds() - k, 10, 2 }) + " seconds";
                XSharp.Core.Functions.FWrite(hFileLog, cInfo + cCRLF);
                oConsole.WriteLine(cInfo);
                // Total time is measured from kTotal, so it covers every phase, including index
                // creation and the log writes between loops.
                cInfo = cCRLF + "Total time used for " + XSharp.Core.Functions.AllTrim(XSharp.RT.Functions.Str(new __Usual[] { n, 10 })) + " records:" + XSharp.RT.Functions.Str(new __Usual[] { XSharp.Core.Functions.Seconds() - kTotal, 10, 2 }) + " seconds";
                XSharp.Core.Functions.FWrite(hFileLog, cInfo + cCRLF);
                oConsole.WriteLine(cInfo);
                XSharp.RT.Functions.__pushWorkarea("XBPERF");
                XSharp.RT.Functions.DbCloseArea();
                XSharp.RT.Functions.__popWorkarea();
                XSharp.Core.Functions.FClose(hFileLog);
            }
            finally
            {
                // Runs whether Start completes or throws. The forced collection and finalizer wait
                // come after the runtime shutdown.
                Module1.ShutdownRuntime();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        internal static void RunInitProcedure()
        {
        }

        internal static void RunExitProcedure()
        {
        }
    }

    /// <summary>
    /// Eval ignores any arguments and returns the lambda's result, while ToString returns the
    /// expression text passed alongside it.
    /// </summary>
    internal sealed class SourceCodeblock : XSharp.Codeblock
    {
        private readonly Func<__Usual> body;
        private readonly string source;

        internal SourceCodeblock(Func<__Usual> body, string source) : base(0)
        {
            this.body = body;
            this.source = source;
        }

        public override __Usual Eval(params __Usual[] args)
        {
            return body();
        }

        public override string ToString()
        {
            return source;
        }
    }
}
