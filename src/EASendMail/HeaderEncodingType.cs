/*
 * Header encoding choices, with automatic selection as the zero default.
 */
namespace EASendMail;

public enum HeaderEncodingType
{
	EncodingAuto,
	EncodingQuotedPrintable,
	EncodingBase64,
	EncodingNone
}
