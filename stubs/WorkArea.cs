// Stand-in for the X# runtime's DBFCDX driver: one open dBASE III table with its orders. The order
// bag has the stand-in's own layout, not the real CDX layout: for each tag its name, its key
// expression and the key of every record in record order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace XSharp.RT
{
    internal sealed class WorkArea
    {
        private const long LockBase = 1L << 30; // record locks lie beyond the data
        private static readonly Encoding Latin1 = Encoding.Latin1;
        private static readonly Comparer<(string Key, uint Rec)> KeyOrder = Comparer<(string Key, uint Rec)>.Create((x, y) =>
        {
            int order = string.CompareOrdinal(x.Key, y.Key);
            return order != 0 ? order : x.Rec.CompareTo(y.Rec);
        });

        private sealed record Field(string Name, char Type, int Offset, int Length, int Decimals);

        private sealed class Order
        {
            public string Name, Expression;
            public Codeblock Block;
            public readonly List<string> Keys = new List<string>(); // by record number - 1
            public (string Key, uint Rec)[] Sorted; // null once Keys changed, sorted again when needed

            public (string Key, uint Rec)[] Sort()
            {
                if (Sorted == null) Array.Sort(Sorted = Keys.Select((key, i) => (key, (uint)i + 1)).ToArray(), KeyOrder);
                return Sorted;
            }
        }

        private sealed class KeyBlock(Func<__Usual> body) : Codeblock(0)
        {
            public override __Usual Eval(params __Usual[] args) => body();
        }

        internal readonly string Alias;
        private readonly FileStream stream;
        private readonly bool shared;
        private readonly int headerLength, recordLength;
        private readonly List<Field> fields = new List<Field>();
        private readonly List<Order> orders = new List<Order>();
        private readonly byte[] record;
        private uint count, locked; // locked: the record this area holds locked, 0 for none
        private bool dirty, bagChanged;
        private Order focus;
        private string bag;

        internal uint RecNo { get; private set; }
        internal bool Eof { get; private set; }

        /// <summary>Writes an empty dBASE III table with C and N fields.</summary>
        internal static void Create(string path, __Usual[] structure)
        {
            using BinaryWriter writer = new BinaryWriter(File.Create(path), Latin1);
            DateTime today = DateTime.Today;
            writer.Write(new byte[] { 3, (byte)(today.Year - 1900), (byte)today.Month, (byte)today.Day });
            writer.Write(0u);
            writer.Write((ushort)(33 + 32 * structure.Length));
            writer.Write((ushort)(1 + structure.Sum(f => (int)((__Array)f.Value).Items[2])));
            writer.Write(new byte[20]);
            foreach (__Usual field in structure)
            {
                __Usual[] d = ((__Array)field.Value).Items;
                writer.Write(Latin1.GetBytes(((string)d[0]).PadRight(11, '\0').Substring(0, 11)));
                writer.Write((byte)((string)d[1])[0]);
                writer.Write(new byte[4]);
                writer.Write((byte)(int)d[2]);
                writer.Write((byte)(int)d[3]);
                writer.Write(new byte[14]);
            }
            writer.Write(new byte[] { 0x0D, 0x1A });
        }

        /// <summary>Opens the table, with its production index when that file exists.</summary>
        internal WorkArea(string path, string alias, bool shared)
        {
            Alias = alias;
            this.shared = shared;
            stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, shared ? FileShare.ReadWrite : FileShare.None);
            byte[] header = new byte[32];
            stream.ReadExactly(header);
            count = BitConverter.ToUInt32(header, 4);
            headerLength = BitConverter.ToUInt16(header, 8);
            recordLength = BitConverter.ToUInt16(header, 10);
            record = new byte[recordLength];
            byte[] d = new byte[headerLength - 32];
            stream.ReadExactly(d);
            for (int p = 0, offset = 1; d[p] != 0x0D; offset += d[p + 16], p += 32)
            {
                fields.Add(new Field(Latin1.GetString(d, p, 11).Split('\0')[0], (char)d[p + 11], offset, d[p + 16], d[p + 17]));
            }
            bag = Core.Functions.Resolve(Path.ChangeExtension(path, ".CDX"));
            if (File.Exists(bag)) ReadBag();
            Go(1);
        }

        private void ReadBag()
        {
            using BinaryReader reader = new BinaryReader(File.OpenRead(bag), Latin1);
            for (int tags = reader.ReadInt32(); tags > 0; tags--)
            {
                Order order = new Order { Name = reader.ReadString(), Expression = reader.ReadString() };
                order.Block = Compile(order.Expression);
                for (int n = reader.ReadInt32(); n > 0; n--) order.Keys.Add(reader.ReadString());
                orders.Add(order);
            }
        }

        private void WriteBag()
        {
            using BinaryWriter writer = new BinaryWriter(File.Create(bag), Latin1);
            writer.Write(orders.Count);
            foreach (Order order in orders)
            {
                writer.Write(order.Name);
                writer.Write(order.Expression);
                writer.Write(order.Keys.Count);
                order.Keys.ForEach(writer.Write);
            }
            bagChanged = false;
        }

        /// <summary>Compiles the key expressions this program stores: field names, numbers,
        /// STR(expr,length[,decimals]), RECNO() and + between them.</summary>
        private static Codeblock Compile(string expression)
        {
            int p = 0;
            Func<__Usual> Sum()
            {
                Func<__Usual> sum = Term();
                while (p < expression.Length && expression[p] == '+')
                {
                    p++;
                    Func<__Usual> left = sum, right = Term();
                    sum = () => left() + right();
                }
                return sum;
            }
            Func<__Usual> Term()
            {
                int start = p;
                while (p < expression.Length && (char.IsLetterOrDigit(expression[p]) || expression[p] == '_')) p++;
                string word = expression.Substring(start, p - start).ToUpperInvariant();
                if (char.IsDigit(word[0]))
                {
                    int number = int.Parse(word, CultureInfo.InvariantCulture);
                    return () => number;
                }
                if (p == expression.Length || expression[p] != '(') return () => Functions.__FieldGet(word);
                List<Func<__Usual>> args = new List<Func<__Usual>>();
                for (p++; expression[p] != ')'; )
                {
                    args.Add(Sum());
                    if (expression[p] == ',') p++;
                }
                p++;
                if (word == "RECNO") return () => Functions.RecNo();
                if (word == "STR") return () => Functions.Str(args.Select(arg => arg()).ToArray());
                // Any other function name throws NotSupportedException. The X# macro compiler
                // accepts any valid expression.
                throw new NotSupportedException(expression);
            }
            return new KeyBlock(Sum());
        }

        private long Offset(uint rec) => headerLength + (long)(rec - 1) * recordLength;

        /// <summary>Makes a record current; any other number gives EOF with a blank record.</summary>
        private void Go(long rec)
        {
            Flush();
            Eof = rec < 1 || rec > count;
            RecNo = Eof ? count + 1 : (uint)rec;
            if (Eof)
            {
                Array.Fill(record, (byte)' ');
            }
            else
            {
                stream.Position = Offset(RecNo);
                stream.ReadExactly(record);
            }
        }

        /// <summary>Writes the pending record and brings every order's key for it up to date.</summary>
        private void Flush()
        {
            if (!dirty) return;
            dirty = false;
            stream.Position = Offset(RecNo);
            stream.Write(record);
            foreach (Order order in orders)
            {
                string key = (string)order.Block.Eval();
                if (RecNo > order.Keys.Count) order.Keys.Add(key);
                else if (order.Keys[(int)RecNo - 1] != key) order.Keys[(int)RecNo - 1] = key;
                else continue;
                order.Sorted = null;
                bagChanged = true;
            }
        }

        private void WriteHeader()
        {
            stream.Position = 4;
            stream.Write(BitConverter.GetBytes(count));
            stream.Position = Offset(count + 1);
            stream.WriteByte(0x1A);
        }

        internal void Close()
        {
            Flush();
            WriteHeader();
            if (bagChanged) WriteBag();
            Unlock();
            stream.Dispose();
        }

        internal bool Commit()
        {
            Flush();
            WriteHeader();
            stream.Flush();
            return true;
        }

        /// <summary>Appends a blank record and makes it current; in a shared area it is locked.</summary>
        internal bool Append()
        {
            Flush();
            RecNo = ++count;
            Eof = false;
            Array.Fill(record, (byte)' ');
            dirty = true;
            return !shared || Lock();
        }

        /// <summary>C fields are padded or cut to their width, N fields written as Str(value, width, decimals).</summary>
        internal __Usual Put(uint position, __Usual value)
        {
            Field field = fields[(int)position - 1];
            string text = field.Type == 'N' ? Functions.Str(value, field.Length, field.Decimals) : ((string)value).PadRight(field.Length).Substring(0, field.Length);
            Latin1.GetBytes(text, 0, field.Length, record, field.Offset);
            dirty = true;
            return value;
        }

        /// <summary>C fields as the full-width string, N fields as a number, an int when it has no decimals.</summary>
        internal __Usual Get(string name)
        {
            Field field = fields.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            string text = Latin1.GetString(record, field.Offset, field.Length);
            if (field.Type != 'N') return text;
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number);
            return field.Decimals == 0 ? (__Usual)(int)number : number;
        }

        internal bool CreateOrder(string bagName, string name, string expression, Codeblock block)
        {
            Flush();
            Order order = new Order { Name = name, Expression = expression, Block = block };
            for (uint rec = 1; rec <= count; rec++)
            {
                Go(rec);
                order.Keys.Add((string)block.Eval());
            }
            orders.RemoveAll(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            orders.Add(order);
            focus = order;
            bag = Core.Functions.Resolve(bagName);
            WriteBag();
            return GoTop();
        }

        internal string SetFocus(string name)
        {
            string previous = focus?.Name ?? "";
            focus = orders.Find(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            return previous;
        }

        /// <summary>Found when a key starts with the seek key: the first such record, else EOF.</summary>
        internal bool Seek(string key)
        {
            Flush();
            (string Key, uint Rec)[] sorted = focus.Sort();
            int i = ~Array.BinarySearch(sorted, (key, 0u), KeyOrder); // no record is number 0
            bool found = i < sorted.Length && sorted[i].Key.StartsWith(key, StringComparison.Ordinal);
            Go(found ? sorted[i].Rec : 0);
            return found;
        }

        internal bool GoTop()
        {
            Go(focus == null ? 1 : focus.Sort().FirstOrDefault().Rec);
            return true;
        }

        internal bool Skip(int n)
        {
            Flush();
            if (Eof) return false;
            if (focus == null)
            {
                Go(RecNo + n);
            }
            else
            {
                (string Key, uint Rec)[] sorted = focus.Sort();
                int i = Array.BinarySearch(sorted, (focus.Keys[(int)RecNo - 1], RecNo), KeyOrder) + n;
                Go(i < sorted.Length ? sorted[i].Rec : 0);
            }
            return true;
        }

        /// <summary>Releases the area's locks, then locks the current record.</summary>
        internal bool Lock()
        {
            Unlock();
            try
            {
                stream.Lock(LockBase + RecNo, 1);
            }
            catch (IOException)
            {
                return false;
            }
            locked = RecNo;
            return true;
        }

        internal bool Unlock()
        {
            if (locked != 0) stream.Unlock(LockBase + locked, 1);
            locked = 0;
            return true;
        }
    }
}
