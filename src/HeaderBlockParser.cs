/*
 * Turns a block of header bytes into a HeaderCollection. Parse cuts the bytes into logical lines
 * at line feeds and keeps folded continuation lines together. It stops at the first line that
 * ByteString.IsNewLine accepts, and passes each other line to ParseHeaderLine.
 */
using EASendMail;

internal sealed class HeaderBlockParser
{
    public static HeaderCollection Parse(byte[] data, int offset, int count)
    {
        HeaderCollection headerCol = new HeaderCollection();
        HeaderItem headerItem;

        int end = offset + count;
        int startPos = offset;

        while(offset < end)
        {
            if(data[offset++] != 10)
                continue;

            // A line feed followed by a space or tab starts a folded continuation, so the line is
            // not cut there and the fold stays inside the same ByteString.
            if( offset >= end ||
                ( data[offset] != ' ' 
                    && data[offset] != 9 ))
            {
                ByteString line = new ByteString(
                                        data,
                                        startPos,
                                        offset - startPos);
                startPos = offset;
                if( ByteString.IsNewLine(line) )
                {
                    // Moving startPos to end as well stops the trailing block below from parsing
                    // what follows the blank line.
                    offset = end;
                    startPos = end;
                    break;
                }
                else
                {
                    if( ParseHeaderLine(line, out headerItem) == true)
                        headerCol.Add(headerItem);
                }
            }

        }

        // Bytes after the last line feed still form one final header line.
        if( startPos < end )
        {
            ByteString line = new ByteString(
                                    data,
                                    startPos,
                                    end - startPos);

            if( ParseHeaderLine(line, out headerItem) == true )
                headerCol.Add(headerItem);
        }

        return headerCol;
    }

    private static bool ParseHeaderLine(ByteString line, out HeaderItem item)
    {
        ByteString name, value;
        item = null;

        // Only the first colon splits the line, so "Date: 10:00" keeps "10:00" whole in the value;
        // a line with no colon or with an empty name is dropped.
        int colonPos = line.IndexOfByte((byte)':');
        if( colonPos == -1 )
            return false;

        name = line.Substring(0, colonPos).Trim();                      
        value = line.Substring(colonPos+1).Trim();

        if( name.Length == 0)
            return false;

        item = new HeaderItem(name.ToString(), value.ToString());

        return true;
    }
}
