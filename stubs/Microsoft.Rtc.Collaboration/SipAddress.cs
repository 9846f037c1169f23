// Stand-in for UCMA's SIP address types (Microsoft.Rtc.Signaling): parsing of sip:/sips:/tel: URIs and
// the host/port of a connection. Malformed addresses are rejected with an exception.
using System;
using System.Text.RegularExpressions;

namespace Microsoft.Rtc.Signaling
{
    /// <summary>Parses "sip:user@host:port;param=value" (or sips:). Throws <see cref="ArgumentException"/> if malformed.</summary>
    public class SipUriParser
    {
        private static readonly Regex s_sip = new Regex(
            @"^(?<scheme>sips?):(?:(?<user>[^@;:\s]+)(?::[^@;\s]*)?@)?(?<host>[A-Za-z0-9][A-Za-z0-9.\-]*|\[[0-9A-Fa-f:.]+\])(?::(?<port>\d{1,5}))?(?<params>(?:;[^;=\s?]+(?:=[^;\s?]*)?)*)(?:\?\S*)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public SipUriParser(string uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            Match m = s_sip.Match(uri.Trim());
            if (!m.Success) throw new ArgumentException("Invalid SIP URI: " + uri, nameof(uri));
            Scheme = m.Groups["scheme"].Value.ToLowerInvariant();
            User = m.Groups["user"].Success ? m.Groups["user"].Value : null;
            Host = m.Groups["host"].Value;
            if (m.Groups["port"].Success)
            {
                int port = int.Parse(m.Groups["port"].Value);
                if (port == 0 || port > 65535) throw new ArgumentException("Invalid port in SIP URI: " + uri, nameof(uri));
                Port = port;
            }
            Parameters = m.Groups["params"].Value;
        }

        public string Scheme { get; }
        public string User { get; }
        public string Host { get; }
        public int Port { get; }
        public string Parameters { get; }

        public string UserAtHost => User == null ? Host : User + "@" + Host;

        /// <summary>A SIP URI naming a telephone number carries the "user=phone" parameter.</summary>
        public bool IsPhoneUri()
        {
            return Parameters.IndexOf(";user=phone", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public override string ToString()
        {
            return Scheme + ":" + UserAtHost + (Port > 0 ? ":" + Port : "") + Parameters;
        }
    }

    /// <summary>A SIP or tel address. <see cref="Uri"/> is set for a SIP URI, <see cref="PhoneUri"/> for a phone number.</summary>
    public class RealTimeAddress
    {
        private static readonly Regex s_tel = new Regex(@"^tel:(?<num>\+?[0-9\-.()]+)(;\S*)?$", RegexOptions.IgnoreCase);

        public RealTimeAddress(string uri)
        {
            if (String.IsNullOrWhiteSpace(uri)) throw new ArgumentException("Empty address", nameof(uri));
            uri = uri.Trim();
            Match tel = s_tel.Match(uri);
            if (tel.Success)
            {
                PhoneUri = uri;
                return;
            }
            var parser = new SipUriParser(uri);
            Uri = parser.ToString();
            if (parser.IsPhoneUri()) PhoneUri = "tel:" + parser.User;
            UserAtHost = parser.UserAtHost;
        }

        public RealTimeAddress(string uri, string domain) : this(uri) { }

        public string Uri { get; }
        public string PhoneUri { get; }
        public string UserAtHost { get; }

        public override string ToString() => Uri ?? PhoneUri;
    }

    /// <summary>The host and port a connection goes to. Throws if either is not valid.</summary>
    public class ConnectionContext
    {
        public ConnectionContext(string host, int port)
        {
            if (String.IsNullOrWhiteSpace(host) || Uri.CheckHostName(host.Trim('[', ']')) == UriHostNameType.Unknown)
                throw new ArgumentException("Invalid host: " + host, nameof(host));
            if (port <= 0 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), port, "Invalid port");
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }
        public SipTransportType Transport { get; set; }
        public string AddressFamilyPreference { get; set; }
    }

    public enum SipTransportType
    {
        None,
        Tcp,
        Tls,
        Udp
    }
}
