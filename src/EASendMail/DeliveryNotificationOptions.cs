/*
 * Delivery notification choices; None is zero, others are distinct powers of two.
 */
namespace EASendMail;

public enum DeliveryNotificationOptions
{
	None,
	OnSuccess = 2,
	OnFailure = 4,
	Delay = 8,
	Never = 0x10
}
