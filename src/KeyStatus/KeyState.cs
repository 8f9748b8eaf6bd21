/*
 * Holds four Int32 values, mode, level, limit and offset. Each has a plain get/set property with
 * no checks, so any value, including a negative one, is stored as given.
 */
using System;
namespace KeyStatus
{
    internal class KeyState
    {
        // for structure layout
        private Int32 mode;
        private Int32 level;
        private Int32 limit;
        private Int32 offset;

        // public property
        public Int32 Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        public Int32 Level
        {
            get { return level; }
            set { level = value; }
        }

        public Int32 Limit
        {
            get { return limit; }
            set { limit = value; }
        }

        public Int32 Offset
        {
            get { return offset; }
            set { offset = value; }
        }
    }
}
