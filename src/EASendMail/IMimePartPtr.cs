/*
 * Declares a Windows Runtime interface with one asynchronous method that takes a file name and a
 * flag.
 */
using System.Runtime.InteropServices;

namespace EASendMail
{
    [Windows.Foundation.Metadata.Version(117768194)]
    [Windows.Foundation.Metadata.Guid(1284431631, 23411, 20547, 94, 50, 76, 151, 110, 145, 19, 78)]
    public interface IMimePartPtr
    {
        /// <summary>
        /// Returns IAsyncAction, so callers can await completion but get no result value.
        /// </summary>
        Windows.Foundation.IAsyncAction SaveAsAsync([In] string fileName, [In] bool bOverwrite);
    }
}
