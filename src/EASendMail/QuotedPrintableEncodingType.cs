/*
 * Quoted-printable modes for text, binary data, or header content.
 */
namespace EASendMail;

public enum QuotedPrintableEncodingType
{
	EncodingText,
	EncodingBinary,
	EncodingHeader
}
