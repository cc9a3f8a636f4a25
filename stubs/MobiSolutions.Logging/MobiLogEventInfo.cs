// Stand-in for the maker's logging library (not served by any registry): a log event over NLog whose
// properties are kept in the event's Properties, so every one of them reaches the targets.
using NLog;
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace MobiSolutions.Logging
{
    public class MobiLogEventInfo : LogEventInfo
    {
        public MobiLogEventInfo(LogLevel level, string loggerName, string message) : base(level, loggerName, message) { }

        private string Get([CallerMemberName] string name = null) => Properties.TryGetValue(name, out var value) ? value as string : null;
        private void Set(string value, [CallerMemberName] string name = null) => Properties[name] = value;

        public string ActivityId { get => Get(); set => Set(value); }
        public string TraceCorrelationId { get => Get(); set => Set(value); }
        public string TraceSourceApplication { get => Get(); set => Set(value); }
        public string Action { get => Get(); set => Set(value); }
        public string ActionType { get => Get(); set => Set(value); }
        public string ActionMethod { get => Get(); set => Set(value); }
        public string ActionPath { get => Get(); set => Set(value); }
        public string StatusCode { get => Get(); set => Set(value); }
        public string EntityKey { get => Get(); set => Set(value); }
        public string LogicKey { get => Get(); set => Set(value); }
        public string ContentType { get => Get(); set => Set(value); }
        public string ContentName { get => Get(); set => Set(value); }
        public string Environtment { get => Get(); set => Set(value); }
        public string MachineName { get => Get(); set => Set(value); }
        public string ApplicationName { get => Get(); set => Set(value); }
        public string Certificate { get => Get(); set => Set(value); }
        public string OrganizationId { get => Get(); set => Set(value); }
        public string OrganizationName { get => Get(); set => Set(value); }
        public string PartnerId { get => Get(); set => Set(value); }
        public string PartnerName { get => Get(); set => Set(value); }
        public string PartyType { get => Get(); set => Set(value); }
        public string UserId { get => Get(); set => Set(value); }
        public string UserName { get => Get(); set => Set(value); }
        public string UserType { get => Get(); set => Set(value); }
        public string IPAddress { get => Get(); set => Set(value); }
        public string DeviceId { get => Get(); set => Set(value); }

        public StringBuilder Content
        {
            get => Properties.TryGetValue(nameof(Content), out var value) ? value as StringBuilder : null;
            set => Properties[nameof(Content)] = value;
        }
    }
}
