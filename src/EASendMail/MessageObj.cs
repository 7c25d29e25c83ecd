/*
 * Holds eight byte arrays and one boolean flag as a plain data carrier. Each property reads or
 * writes its backing field directly, with no validation, copying or null checks, so callers share
 * the very arrays they store or read.
 */
using System;

#pragma warning disable CS8625

namespace EASendMail
{
    //Message Object, not for public use
    internal class MessageObj 
    {
        /// <summary>
        /// Part1 through Part8 all follow this same pattern, and each stays null until a caller
        /// assigns it.
        /// </summary>
        public byte[] Part1
        {
            get { return _part1; }
            set { _part1 = value; }
        }
	
        public byte[] Part2
        {
            get { return _part2; } 
            set { _part2 = value; }
        }
	
        public byte[] Part3
        {
            get { return _part3; }
            set { _part3 = value; }
        }
	
        public byte[] Part4
        {
            get { return _part4; }
            set { _part4 = value; }
        }
	
        public byte[] Part5
        {
            get { return _part5; } 
            set { _part5 = value; }
        }
	
        public byte[] Part6
        {
            get { return _part6; } 
            set { _part6 = value; }
        }
	
        public byte[] Part7
        {
            get { return _part7; }
            set { _part7 = value; }
        }
	
        public byte[] Part8
        {
            get { return _part8; }
            set { _part8 = value; }
        }
	
        /// <summary>
        /// Flag is false until a caller sets it.
        /// </summary>
        public bool Flag
        {
            get { return _flag; } 
            set { _flag = value; }
        }
	
        private byte[] _part1;
        private byte[] _part2;
        private byte[] _part3;
        private byte[] _part4;
        private byte[] _part5;
        private byte[] _part6;
        private byte[] _part7;
        private byte[] _part8;
        private bool _flag;
		    
    } // class MessageObj
} // namespace EASendMail
