/*
 * Holds eight independent byte-array slots and one boolean flag as a plain mutable container; each
 * property reads or writes its backing field directly, with no checks and no link between slots.
 */
namespace EASendMail
{
    class ByteFieldSet
    {
        /// <summary>
        /// Every array slot starts null until a caller assigns it, so readers must expect null.
        /// </summary>
        byte [] field1 = null;
        byte [] field2 = null;
        byte [] field3 = null;
        byte [] field4 = null;
        byte [] field5 = null;
        byte [] field6 = null;
        byte [] field7 = null;
        byte [] field8 = null;
        bool flag = false;

        public byte [] Field1
        { 
            // The stored array reference itself is returned, so changes made to its contents are
            // seen by every holder of this set.
            get{ return this.field1; }
            set{ this.field1 = value; }
        }

        public byte [] Field2
        { 
            get{ return this.field2; }
            set{ this.field2 = value; }
        }

        public byte [] Field3
        { 
            get{ return this.field3; }
            set{ this.field3 = value; }
        }

        public byte [] Field4
        { 
            get{ return this.field4; }
            set{ this.field4 = value; }
        }

        public byte [] Field5
        { 
            get{ return this.field5; }
            set{ this.field5 = value; }
        }

        public byte [] Field6
        { 
            get{ return this.field6; }
            set{ this.field6 = value; }
        }

        public byte [] Field7
        { 
            get{ return this.field7; }
            set{ this.field7 = value; }
        }

        public byte [] Field8
        { 
            get{ return this.field8; }
            set{ this.field8 = value; }
        }

        public bool Flag
        {
            get{ return this.flag; }
            set{ this.flag = value; }
        }
    }
}
