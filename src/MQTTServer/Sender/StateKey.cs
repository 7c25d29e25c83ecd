/*
 * XORs a value with 148. Applying it twice gives the original back, for example 1 becomes 149 and
 * 149 becomes 1.
 */
#pragma warning disable
#nullable disable
namespace MQTTServer.Sender;

internal class StateKey
{
  public static int Unmask(int value) => value ^ 148;
}
