/*
 * Forwards MQTT messages as email. Iniciar connects an MQTTnet client to a broker on
 * localhost:1883, then subscribes to three fixed topics under LDC/. Each message that arrives is
 * passed to Send, which builds an email whose subject depends on the topic and whose body carries
 * the topic and payload. The factory and client are created once in the constructor and shared by
 * the connect and subscribe steps, so connecting must come first. SMTP settings are read from
 * environment variables on every send.
 */
using EASendMail;
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json.Linq;
using System.Text;

namespace MQTTServer.Sender
{
    public class Email
    {
        private MqttClientFactory _factory;
        private IMqttClient _mqttClient;
        private List<string> _topic;

        /// <summary>
        ///     Constructor.
        /// </summary>
        public Email()
        {
            _factory = new MqttClientFactory();
            _mqttClient = _factory.CreateMqttClient();
            _topic = new List<string>();
        }

        /// <summary>
        /// Uses a fresh GUID as the client id on each connection, so two running instances register
        /// under different ids. Any failure is rethrown wrapped, with the original exception kept
        /// as InnerException.
        /// </summary>
        private async Task ConectarMqttServer()
        {
            try
            {
                var mqttClientOptions = new MqttClientOptionsBuilder()
                                    .WithTcpServer("localhost", 1883)
                                    .WithClientId(Guid.NewGuid().ToString())
                                    .Build();

                await _mqttClient.ConnectAsync(mqttClientOptions);

                Console.WriteLine($"{_mqttClient.Options.ClientId} esta conectado");
            }
            catch (Exception ex)
            {
                throw new Exception("No se pudo conectar con el cliente MQTT", ex);
            }
        }

        /// <summary>
        /// Builds one subscribe request that holds a filter for each topic in _topic. Only after
        /// the subscription succeeds does it attach the handler that hands every received message
        /// to Send.
        /// </summary>
        private async Task Suscribir_Topics()
        {
            _topic.Add("LDC/Sensor/Temperatura");
            _topic.Add("LDC/Sensor/Humedad"); 
            _topic.Add("LDC/Actuador/Ventilacion");

            try
            {
                var options = _factory.CreateSubscribeOptionsBuilder();

                foreach (var topic in _topic)
                {
                    // Each filter asks for QoS 2 (ExactlyOnce) and sets the MQTT 5 no-local
                    // option, so the broker does not deliver messages that this same client
                    // publishes.
                    options = options.WithTopicFilter(f =>
                    {
                        f.WithTopic(topic);
                        f.WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce);
                        f.WithNoLocal();
                    });

                }

                await _mqttClient.SubscribeAsync(options.Build());
                _mqttClient.ApplicationMessageReceivedAsync += async message =>
                {
                  // ConvertPayloadToString decodes the payload bytes as text. Send awaits nothing
                  // inside, so the email goes out synchronously on the handler's thread.
                  await Send(message.ApplicationMessage.Topic, message.ApplicationMessage.ConvertPayloadToString());
                };

            }
            catch (Exception ex) 
            {
                throw new Exception("No se pudo suscribir al topic", ex);
            }
        }

        /// <summary>
        /// Builds the server settings on every call, so changing the environment variables affects
        /// the next message. Errors from building or sending the mail are caught and printed.
        /// Errors from parsing the settings are not caught here.
        /// </summary>
        private async Task Send(string topic, string payloadRecibido)
        {
            // SMTP_SERVER and SMTP_PORT point a run at another server (e.g. a local sink); the named host stays the default.
            SmtpServer oServer = new SmtpServer(Environment.GetEnvironmentVariable("SMTP_SERVER") ?? "smtp.gmail.com");

            // User and password for ESMTP authentication, from SMTP_USER and SMTP_PASSWORD
            oServer.User = Environment.GetEnvironmentVariable("SMTP_USER") ?? "remitente@correo.example";
            oServer.Password = Environment.GetEnvironmentVariable("SMTP_PASSWORD") ?? "<SMTP_PASSWORD>";
            // int.Parse throws if SMTP_PORT is set to something that is not an integer. This sits
            // outside the try below, so that exception reaches the MQTT message handler.
            oServer.Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "587");
            oServer.ConnectType = SmtpConnectType.ConnectSSLAuto;

            string destinatario = "destinatario@correo.example";
            string adjunto = "";
            string subject = "";

            // The subject is chosen only from the three subscribed topics. Any other topic leaves
            // the subject as an empty string.
            switch(topic)
            {
                case "LDC/Sensor/Temperatura":
                    subject = "ATENCION TEMPERATURA ALTA";
                    adjunto = "caliente.jpeg";
                    break;

                case "LDC/Sensor/Humedad":
                    subject = "Humedad en rango";
                    adjunto = "humedad.jpeg";
                    break;

                case "LDC/Actuador/Ventilacion":
                    subject = "Ventilacion encendida/apagada";
                    adjunto = "ventilador.jpg";
                    break;
            }

            // With topic "LDC/Sensor/Humedad" and payload "55", the body becomes "Topic:
            // LDC/Sensor/Humedad Payload: 55".
            StringBuilder sb = new StringBuilder();
            sb.Append("Topic: ");
            sb.Append(topic);
            sb.Append(" Payload: ");
            sb.Append(payloadRecibido);

            string body = sb.ToString();

            try
            {
                SmtpMail oMail = new SmtpMail("TryIt");

                oMail.From = new EASendMail.MailAddress("<remitente@correo.example>");
                oMail.To.Add(new EASendMail.MailAddress("<" + destinatario + ">"));
                oMail.Subject = subject;
                oMail.TextBody = body;

                SmtpClient oSmtp = new EASendMail.SmtpClient();
                // SendMail blocks until the server accepts or rejects the message. A failure lands
                // in the catch below, which only logs it, and the message is not retried.
                oSmtp.SendMail(oServer, oMail);
                Console.WriteLine("Enviado a: "+ destinatario + " topico: "+ topic +" payload: ("+payloadRecibido+")");


            }
            catch (Exception ep)
            {
                Console.WriteLine("failed to send email with the following error:");
                Console.WriteLine(ep.Message);
            }
        }



        /// <summary>
        /// Connecting has to finish before subscribing, because SubscribeAsync needs a connected
        /// client. Once this returns, messages are handled by the event handler and not by this
        /// method.
        /// </summary>
        public async Task Iniciar()
        {
            Console.WriteLine("Servidor funcionando...");
            await ConectarMqttServer();

            await Suscribir_Topics(); 
        }
    }
}
