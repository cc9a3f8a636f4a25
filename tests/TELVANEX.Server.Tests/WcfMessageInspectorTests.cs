/*
 * Feeds hand-built XML, JSON and raw messages to WcfMessageInspector and reads its log lines from
 * the memory target of a TestGateway, whose layout joins level, message, Content and ContentType
 * with bars. Each case checks both the log line and that the body can still be read afterwards; a
 * last case turns raw message logging off.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using Xunit;

namespace TELVANEX.Server.Tests
{
    public class WcfMessageInspectorTests : System.IDisposable
    {
        /// <summary>
        /// Its constructor points NLog at this gateway's memory target, so every inspector event in
        /// a test lands there.
        /// </summary>
        private readonly TestGateway gateway = new TestGateway();
        private readonly WcfMessageInspector inspector = new WcfMessageInspector();

        public void Dispose() => gateway.Dispose();

        /// <summary>
        /// Mimics a web-stack message: no envelope, plus a WebBodyFormatMessageProperty that tells
        /// the inspector whether the body is XML, JSON or raw.
        /// </summary>
        private static Message WebMessage(XmlReader body, WebContentFormat format)
        {
            var message = Message.CreateMessage(MessageVersion.None, null, XmlDictionaryReader.CreateDictionaryReader(body));
            message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(format));
            return message;
        }

        private static string Body(Message message)
        {
            var reader = message.GetReaderAtBodyContents();
            reader.MoveToContent();
            return reader.ReadOuterXml();
        }

        [Fact]
        public void Request_Xml_IsLoggedAndStaysReadable()
        {
            var request = Message.CreateMessage(MessageVersion.Soap11, "urn:Ping", "ping body");
            // A message body can be read only once, so the inspector has to hand back a fresh
            // message through ref for the GetBody assert below to work.
            inspector.AfterReceiveRequest(ref request, null, null);

            Assert.Contains(gateway.Log.Logs, l => l.StartsWith("Trace|[Request → urn:Ping]") && l.Contains("ping body") && l.EndsWith("application/xml"));
            Assert.Equal("ping body", request.GetBody<string>());
        }

        [Fact]
        public void Reply_Json_IsLoggedAndStaysReadable()
        {
            var json = Encoding.UTF8.GetBytes("{\"FileName\":\"a.txt\"}");
            var reply = WebMessage(JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max), WebContentFormat.Json);
            inspector.BeforeSendReply(ref reply, null);

            Assert.Contains(gateway.Log.Logs, l => l.StartsWith("Trace|[Response → ") && l.Contains("{\"FileName\":\"a.txt\"}|application/json"));
            Assert.Contains("a.txt", Body(reply));
        }

        [Fact]
        public void Request_Raw_IsLoggedAsText()
        {
            // A raw body arrives as a Binary element holding base64, and the log should hold the
            // decoded text.
            var raw = "<Binary>" + System.Convert.ToBase64String(Encoding.UTF8.GetBytes("raw text")) + "</Binary>";
            var request = WebMessage(XmlReader.Create(new StringReader(raw)), WebContentFormat.Raw);
            inspector.AfterReceiveRequest(ref request, null, null);

            Assert.Contains(gateway.Log.Logs, l => l.Contains("|raw text|text/html"));
            Assert.Contains("Binary", Body(request));
        }

        [Fact]
        public void NothingIsLogged_WhenRawMessageLoggingIsOff()
        {
            // This gateway replaces the NLog configuration, so its own memory target is the one
            // checked.
            using (var quiet = new TestGateway(p => p.ShouldLogRawMessages = false))
            {
                var request = Message.CreateMessage(MessageVersion.Soap11, "urn:Ping", "ping body");
                inspector.AfterReceiveRequest(ref request, null, null);
                Assert.Empty(quiet.Log.Logs);
            }
        }
    }
}
