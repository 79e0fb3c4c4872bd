// Stand-in for HALCON's HalconDotNet.HTuple, running on the simulated cameras: one or more values.
using System;

namespace HalconDotNet
{
    public class HTuple
    {
        internal readonly object[] Values;

        internal HTuple(params object[] values)
        {
            Values = values;
        }

        public static implicit operator HTuple(int i) { return new HTuple((long)i); }
        public static implicit operator HTuple(long l) { return new HTuple(l); }
        public static implicit operator HTuple(double d) { return new HTuple(d); }
        public static implicit operator HTuple(string s) { return new HTuple(s); }
        public static implicit operator HTuple(IntPtr p) { return new HTuple(p); }

        public static HTuple operator -(HTuple t, int i)
        {
            object[] values = new object[t.Values.Length];
            for (int k = 0; k < values.Length; k++)
            {
                values[k] = t.Values[k] is long ? (object)((long)t.Values[k] - i) : Convert.ToDouble(t.Values[k]) - i;
            }
            return new HTuple(values);
        }

        public int Length { get { return Values.Length; } }
        /// <summary>
        /// The indexer gives a new one-value HTuple in this stub, where HALCON's HTuple indexer
        /// gives an HTupleElements.
        /// </summary>
        public HTuple this[int index] { get { return new HTuple(Values[index]); } }
        public int I { get { return Convert.ToInt32(Values[0]); } }
        public double D { get { return Convert.ToDouble(Values[0]); } }
        public string S { get { return (string)Values[0]; } }
        internal IntPtr IP { get { return (IntPtr)Values[0]; } }
        internal object O { get { return Values[0]; } }
    }
}
