/*
 * Fixed-size ring buffer: Add overwrites the oldest slot once full, Prev returns the last written
 * value, and AsList returns the valid items oldest first. Buffer is exposed whole, including slots
 * never written, which hold the default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.Common.Models
{
    public class CircularArray<T>
    {
        public T[] Buffer { get; set; }

        private int _ndx = 0;
        private int _len = 0; // #of valid items in array

        public CircularArray(int size)
        {
            Buffer = new T[size];
        }

        public CircularArray(int size, T defaultVal)
        {
            Buffer = new T[size];
            for(int i = 0; i < size; i++)
            {
                Buffer[i] = defaultVal;
            }
        }

        public void Add(T value)
        {
            Buffer[_ndx] = value;
            _ndx = (_ndx + 1) % Buffer.Length;
            _len = Math.Min(_len + 1, Buffer.Length);
        }

        public T Prev()
        {
            // C# % keeps the sign, so _ndx 0 gives -1 and the fix-up wraps it to the last slot;
            // before any Add this returns that slot's default.
            int prevndx = (_ndx - 1) % Buffer.Length;
            if(prevndx < 0)
            {
                prevndx += Buffer.Length;
            }

            return Buffer[prevndx];
        }

        /// <summary>
        /// Returns the valid items in order, oldest first.
        /// </summary>
        public List<T> AsList()
        {
            List<T> lst = new List<T>();
            for(int i = 0; i < _len; i++)
            {
                lst.Add(Buffer[((_ndx - _len + i + Buffer.Length) % Buffer.Length)]);
            }
            return lst;
        }
    }
}
