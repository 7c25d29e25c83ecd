/*
 * Holds eight independent byte arrays and one boolean. Each is exposed through a get/set property
 * that reads or writes its backing field directly, with no copying, validation or link between
 * members.
 */
using System;

namespace i2363
{
    class BufferSet
    {
        /// <summary>
        /// Each array is null until assigned, and the setter stores the caller's array reference,
        /// so later changes to that array show through the getter.
        /// </summary>
        private Byte[] _buffer1;
        private Byte[] _buffer2;
        private Byte[] _buffer3;
        private Byte[] _buffer4;
        private Byte[] _buffer5;
        private Byte[] _buffer6;
        private Byte[] _buffer7;
        private Byte[] _buffer8;
        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        private bool _flag;

        public Byte[] Buffer1
        {
            get { return _buffer1; }
            set { _buffer1 = value; }
        }

        public Byte[] Buffer2
        {
            get { return _buffer2; }
            set { _buffer2 = value; }
        }

        public Byte[] Buffer3
        {
            get { return _buffer3; }
            set { _buffer3 = value; }
        }

        public Byte[] Buffer4
        {
            get { return _buffer4; }
            set { _buffer4 = value; }
        }

        public Byte[] Buffer5
        {
            get { return _buffer5; }
            set { _buffer5 = value; }
        }

        public Byte[] Buffer6
        {
            get { return _buffer6; }
            set { _buffer6 = value; }
        }

        public Byte[] Buffer7
        {
            get { return _buffer7; }
            set { _buffer7 = value; }
        }

        public Byte[] Buffer8
        {
            get { return _buffer8; }
            set { _buffer8 = value; }
        }

        public bool Flag
        {
            get { return _flag; }
            set { _flag = value; }
        }
    }
}
