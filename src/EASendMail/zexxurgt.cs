/*
 * Collects bytes in an in-memory stream that grows as needed, and returns them as a byte array, a
 * zexxurgs wrapper or decoded text. Each read copies the whole content through ToArray. The
 * content keeps growing until zboegdvo rewinds the stream and cuts it to zero length so it can be
 * reused.
 */
using System.IO;
using System.Text;


namespace EASendMail
{
    internal sealed class zexxurgt {
    private MemoryStream stream;  
    public zexxurgt(){stream=new MemoryStream();}
    public zexxurgt(int capacity){ stream = new MemoryStream(capacity);}
    
    /// <summary>
    /// Only the first zpxfeiuc bytes of the wrapped array are written, so any tail beyond that
    /// count is left out.
    /// </summary>
    public void zboegdvh(zexxurgs buffer) {zboegdvi(buffer.zpxfeiud, 0, buffer.zpxfeiuc);}
    public void zboegdvi(byte[] buffer, int offset, int count) {stream.Write(buffer, offset, count);} 
    public void zboegdvj(byte[] buffer) {stream.Write(buffer, 0, buffer.Length);} 
    public void zboegdvk(byte value) {stream.WriteByte(value);} 
    public int zdgrffel { get { return (int) stream.Length; } } 
    public zexxurgs zboegdvl() {return new zexxurgs(stream.ToArray());}
    public string zboegdvm(Encoding encoding) {byte[] data = stream.ToArray(); return encoding.GetString(data, 0, data.Length);}
    public byte[] zboegdvn() {return stream.ToArray();}
    public void zboegdvo() { stream.Seek(0, SeekOrigin.Begin); stream.SetLength(0); }

}};
