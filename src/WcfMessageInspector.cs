/*
 * Logs the raw body of each request and reply on endpoints it is attached to, while the gateway's
 * ShouldLogRawMessages flag is on. A WCF message body can be read only once, so each hook buffers
 * the message, puts one fresh copy back into the ref parameter for WCF to continue with, and turns
 * a second copy into text. MessageToString picks XML, JSON or decoded raw text from the message's
 * body format property. Read failures are caught and logged or dropped instead of being rethrown.
 */
using MobiSolutions.Logging;
using Microsoft.ServiceBus;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Text;
using NLog;
using System.ServiceModel.Web;
using Logger = MobiSolutions.Logging.Logger;

namespace TELVANEX.Server
{
    public class WcfMessageInspector : IDispatchMessageInspector
    {
        #region IDispatchMessageInspector members 
        /// <summary>
        /// Returns null, so BeforeSendReply receives no correlation state; request and reply
        /// entries get separate GUIDs and are not linked here.
        /// </summary>
        public object AfterReceiveRequest(ref System.ServiceModel.Channels.Message request, System.ServiceModel.IClientChannel channel, System.ServiceModel.InstanceContext instanceContext)
        {
            string logGuid = Guid.NewGuid().ToString();

            // With the flag off, messages pass through untouched.
            if (GatewayServer.Instance.ShouldLogRawMessages)
            {
                //Track Request
                if (request.IsEmpty == false)
                {
                    try
                    {
                        MobiLogEventInfo logEvent;
                        try
                        {
                            // CreateBufferedCopy consumes the original, so request must be swapped
                            // for a copy from the buffer or WCF could not read the body
                            // afterwards. Int32.MaxValue puts no practical limit on the buffered
                            // size.
                            MessageBuffer requestMsgBuffer = request.CreateBufferedCopy(Int32.MaxValue);
                            request = requestMsgBuffer.CreateMessage();
                            Message requestDup = requestMsgBuffer.CreateMessage();

                            string contentType;
                            StringBuilder requestMsg = MessageToString(ref requestDup, out contentType);
                            logEvent = OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Trace, "[Request → " + request.GetAction() + "]", logGuid, request.GetAction(), "Request", request.GetActionPath(), null, null, null, null, null, requestMsg, contentType, "Request", WebOperationContext.Current);
                        }
                        catch (NullReferenceException ex)
                        {
                            // A NullReferenceException while copying or formatting gives a
                            // body-less Trace entry tagged as a stream, not an error entry.
                            logEvent = OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Trace, "[Request → " + request.GetAction() + " (... stream ...)]", logGuid, request.GetAction(), "Request", request.GetActionPath(), null, null, null, null, null, null, null, null, WebOperationContext.Current);
                        }
                        Logger.Log(logEvent);
                    }
                    catch (Exception ex)
                    {
                        //"Message stream extraction failed. Maybe we encountered a custom http binding."
                        var logEvent = OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Error, "Request failed. Error reading the wcf request message during content logging", logGuid, request.GetAction(), "Request", request.GetActionPath(), null, null, null, null, ex, null, null, null, WebOperationContext.Current);
                        // Any other failure is logged at Error level with the exception attached.
                        // If the failure came before the swap, request is still the original
                        // message.
                        Logger.Log(logEvent);
                    }
                }
                else
                {
                    // Empty messages are logged with only the action and path.
                    var logEvent = OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Trace, "[Request → " + request.GetAction() + "]", logGuid, request.GetAction(), "Request", request.GetActionPath(), null, null, null, null, null, null, null, null, WebOperationContext.Current);
                    Logger.Log(logEvent);
                }
            }

            return null;
        }

        /// <summary>
        /// Mirrors AfterReceiveRequest for the outgoing reply; correlationState is not used.
        /// </summary>
        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            string logGuid = Guid.NewGuid().ToString();

            if (GatewayServer.Instance.ShouldLogRawMessages)
            {
                //Track response
                if (reply.IsEmpty == false)
                {
                    try
                    {
                        // Unlike the request side, a NullReferenceException here drops the entry
                        // with no log; other exceptions go to the outer catch.
                        try
                        {
                            MobiLogEventInfo logEvent;

                            // The reply is consumed by buffering too, so it is replaced with a
                            // copy for WCF to send.
                            MessageBuffer responseMsgBuffer = reply.CreateBufferedCopy(Int32.MaxValue);
                            reply = responseMsgBuffer.CreateMessage();
                            Message responseDup = responseMsgBuffer.CreateMessage();

                            string contentType;
                            StringBuilder responseMsg = MessageToString(ref responseDup, out contentType);
                            logEvent = OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Trace, "[Response → " + reply.GetAction() + "]", logGuid, reply.GetAction(), "Response", reply.GetActionPath(), null, null, null, null, null, responseMsg, contentType, "Response", WebOperationContext.Current);

                            Logger.Log(logEvent);
                        }
                        catch (NullReferenceException ex)
                        {
                            //"This operation context is missing"
                        }
                    }
                    catch (Exception ex)
                    {
                        //"Message stream extraction failed. Maybe we encountered a custom http binding."
                        var logEvent = OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Error, "Response failed. Error reading the wcf response message during logging", logGuid, reply.GetAction(), "Response", reply.GetActionPath(), null, null, null, null, ex, null, null, null, WebOperationContext.Current);
                        Logger.Log(logEvent);    
                    }
                }
                else
                {
                    var logEvent = OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Trace, "[Response → " + reply.GetAction() + "]", logGuid, reply.GetAction(), "Response", reply.GetActionPath(), null, null, null, null, null, null, null, null, WebOperationContext.Current);
                    Logger.Log(logEvent);
                }
            }
        }
        #endregion

        /// <summary>
        /// Writes the whole message into memory with a writer chosen by its body format, decodes
        /// the bytes as UTF-8 and reports the format through contentType. Raw bodies skip the
        /// writer and go to ReadRawBody. The message is consumed, so callers pass a spare copy.
        /// </summary>
        public static StringBuilder MessageToString(ref Message message, out string contentType)
        {
            contentType = "";

            WebContentFormat messageFormat = GetMessageContentFormat(message);

            //Select between Xml/Json messages
            MemoryStream ms = new MemoryStream();
            XmlDictionaryWriter writer = null;
            switch (messageFormat)
            {
                // Default is treated as XML, which covers SOAP messages that carry no body format
                // property.
                case WebContentFormat.Default:
                case WebContentFormat.Xml:
                    writer = XmlDictionaryWriter.CreateTextWriter(ms);
                    contentType = "application/xml";
                    break;
                case WebContentFormat.Json:
                    // The JSON writer turns the message's XML infoset into JSON text.
                    writer = JsonReaderWriterFactory.CreateJsonWriter(ms);
                    contentType = "application/json";
                    break;
                case WebContentFormat.Raw:
                    contentType = "text/html";
                    return ReadRawBody(ref message);
            }
            message.WriteMessage(writer);
            writer.Flush();

            //Copy the full message text
            StringBuilder sb = new StringBuilder(Encoding.UTF8.GetString(ms.ToArray()));
            ms.Position = 0;
            return sb;
        }

        /// <summary>
        /// Reads the WebBodyFormatMessageProperty set by the web HTTP stack; a null message or a
        /// missing property both give Default.
        /// </summary>
        public static WebContentFormat GetMessageContentFormat(Message message)
        {
            WebContentFormat format = WebContentFormat.Default;
            if (message != null && message.Properties?.ContainsKey(WebBodyFormatMessageProperty.Name) == true)
            {
                WebBodyFormatMessageProperty bodyFormat = (WebBodyFormatMessageProperty)message.Properties[WebBodyFormatMessageProperty.Name];
                format = bodyFormat.Format;
            }
            return format;
        }

        public static StringBuilder ReadRawBody(ref Message message_dup)
        {
            //WebContentFormat.Raw does some Base64 encoding internally. This is because the other formats (Json,Xml) are Utf8
            //Raw is able to pass binary data (finally) 
            XmlDictionaryReader bodyReader = message_dup.GetReaderAtBodyContents();
            // Raw bodies arrive as a single Binary element with base64 content; ReadStartElement
            // throws XmlException if the body has any other shape.
            bodyReader.ReadStartElement("Binary");
            byte[] bodyBytes = bodyReader.ReadContentAsBase64();
            // The bytes are decoded as UTF-8 for the log, so any sequence that is not valid UTF-8
            // comes out as replacement characters.
            StringBuilder sb = new StringBuilder(Encoding.UTF8.GetString(bodyBytes));
            return sb;
        }
    }
}
