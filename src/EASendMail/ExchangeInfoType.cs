/*
 * Byte-sized codes tagging kinds of Exchange info, valued 0x02 to 0x06, plus ExchangeEnd at 0x30.
 */
namespace EASendMail
{
	internal enum ExchangeInfoType : byte
	{
		ExchangeTimestamp = 0x02,
		ExchangeDomain = 0x03,
		ExchangeDnsDomain = 0x04,
		ExchangeDnsServer = 0x05,
		ExchangeDnsTreeName = 0x06,
		ExchangeEnd = 0x30
	}
}
