/*
 * Body transfer encodings; Encoding7bit is zero, Encoding8bitNoWrap is four.
 */
namespace EASendMail;

public enum TransferEncodingType
{
	Encoding7bit,
	Encoding8bit,
	EncodingQuotedPrintable,
	EncodingBase64,
	Encoding8bitNoWrap
}
