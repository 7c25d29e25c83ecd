/*
 * Holds eight independent byte arrays and an on/off flag as plain settable properties with no
 * checks. Each setter stores the array reference it is given, so a caller that later changes that
 * array's contents changes what this set holds. Any block left unset stays null.
 */
namespace EASendMail
{
	internal class ByteBlockSet
	{
		private byte[] block1;
		public byte[] Block1 
		{
			get { return this.block1; }
			set { this.block1 = value; }
		}
		private byte[] block2;
		public byte[] Block2
		{
			get { return this.block2; }
			set { this.block2 = value; }
		}
		private byte[] block3;
		public byte[] Block3
		{
		  get { return this.block3; }
		  set { this.block3 = value; }
		}
		private byte[] block4;
		public byte[] Block4
		{
		  get { return this.block4; }
		  set { this.block4 = value; }
		}
		private byte[] block5;
		public byte[] Block5
		{
		  get { return this.block5; }
		  set { this.block5 = value; }
		}
		private byte[] block6;
		public byte[] Block6
		{
		  get { return this.block6; }
		  set { this.block6 = value; }
		}
		private byte[] block7;
		public byte[] Block7
		{
		  get { return this.block7; }
		  set { this.block7 = value; }
		}
		private byte[] block8;
		public byte[] Block8
		{
		  get { return this.block8; }
		  set { this.block8 = value; }
		}
		private bool isEnabled;
		public bool IsEnabled
		{
		  get { return this.isEnabled; }
		  set { this.isEnabled = value; }
		}
	}
}
