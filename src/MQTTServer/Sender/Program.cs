/*
 * Starts the MQTT-to-email forwarder, then waits on Console.ReadLine so the process keeps handling
 * messages until Enter is pressed.
 */
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json.Linq;

namespace MQTTServer.Sender
{
    class Program
    {
        private static async Task Main(string[] args)
        {
            Email sender = new Email();
            await sender.Iniciar();
            Console.ReadLine();
        }
    }
}
