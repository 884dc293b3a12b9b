// Stand-in for the X# runtime (XSharp.Core): runtime state, the usual value, arrays and codeblocks.
using System;
using System.Reflection;

namespace XSharp
{
    public enum XSharpDialect { VO }

    public static class RuntimeState
    {
        public static Module AppModule { get; set; }
        public static bool CompilerOptionOVF { get; set; }
        public static bool CompilerOptionVO11 { get; set; }
        public static bool CompilerOptionVO13 { get; set; }
        public static bool CompilerOptionFox2 { get; set; }
        public static XSharpDialect Dialect { get; set; }
    }

    /// <summary>Holds one value of any type.</summary>
    public struct __Usual
    {
        internal readonly object Value;

        public __Usual(object value) { Value = value; }

        public static implicit operator __Usual(string v) => new __Usual(v);
        public static implicit operator __Usual(int v) => new __Usual(v);
        public static implicit operator __Usual(uint v) => new __Usual(v);
        public static implicit operator __Usual(double v) => new __Usual(v);
        public static implicit operator __Usual(bool v) => new __Usual(v);
        public static implicit operator __Usual(IntPtr v) => new __Usual(v);
        public static implicit operator __Usual(__Array v) => new __Usual(v);
        public static explicit operator string(__Usual u) => (string)u.Value;
        public static explicit operator int(__Usual u) => Convert.ToInt32(u.Value);

        /// <summary>Strings concatenate, numbers add.</summary>
        public static __Usual operator +(__Usual a, __Usual b)
        {
            if (a.Value is string s) return s + (string)b;
            if (a.Value is int x && b.Value is int y) return x + y;
            return Convert.ToDouble(a.Value) + Convert.ToDouble(b.Value);
        }
    }

    public class __Array
    {
        internal readonly __Usual[] Items;

        public __Array(__Usual[] items) { Items = items; }
    }

    public abstract class Codeblock
    {
        /// <summary>
        /// pcount is dropped here. The X# Codeblock keeps it as the block's parameter count.
        /// </summary>
        protected Codeblock(int pcount) { }

        public abstract __Usual Eval(params __Usual[] args);
    }
}
