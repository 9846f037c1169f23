// Stand-in for UCMA's SIP address types (Microsoft.Rtc.Signaling): parsing of sip:/sips:/tel: URIs and
// the host/port of a connection. Malformed addresses are rejected with an exception.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Rtc.Signaling
{
    /// <summary>
    /// Parses "sip:user@host:port;param=value?header=value" (or sips:, or tel:number). Throws
    /// <see cref="ArgumentException"/> if malformed. Parts can be changed and the URI rebuilt.
    /// </summary>
    public class SipUriParser
    {
        private static readonly Regex s_sip = new Regex(
            @"^(?<scheme>sips?):(?:(?<user>[^@;:\s?]+)(?::[^@;\s]*)?@)?(?<host>[A-Za-z0-9][A-Za-z0-9.\-]*|\[[0-9A-Fa-f:.]+\])(?::(?<port>\d{1,5}))?(?<params>(?:;[^;=\s?]+(?:=[^;\s?]*)?)*)(?:\?(?<headers>\S*))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_tel = new Regex(@"^tel:(?<user>\+?[0-9A-Fa-f*#\-.()]+)(?<params>(?:;[^;=\s?]+(?:=[^;\s?]*)?)*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly List<SipUriParameter> _parameters = new List<SipUriParameter>();
        private readonly List<SignalingHeader> _headers = new List<SignalingHeader>();

        public SipUriParser(string uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            uri = uri.Trim();
            Match m = s_sip.Match(uri);
            if (!m.Success) m = s_tel.Match(uri);
            if (!m.Success) throw new ArgumentException("Invalid SIP URI: " + uri, nameof(uri));
            Scheme = m.Groups["scheme"].Success ? m.Groups["scheme"].Value.ToLowerInvariant() : "tel";
            User = m.Groups["user"].Success ? m.Groups["user"].Value : null;
            Host = m.Groups["host"].Success ? m.Groups["host"].Value : null;
            if (m.Groups["port"].Success)
            {
                int port = int.Parse(m.Groups["port"].Value);
                if (port == 0 || port > 65535) throw new ArgumentException("Invalid port in SIP URI: " + uri, nameof(uri));
                Port = port;
            }
            foreach (string p in m.Groups["params"].Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = p.IndexOf('=');
                _parameters.Add(eq < 0 ? new SipUriParameter(p, null) : new SipUriParameter(p.Substring(0, eq), p.Substring(eq + 1)));
            }
            if (m.Groups["headers"].Success)
            {
                foreach (string h in m.Groups["headers"].Value.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = h.IndexOf('=');
                    if (eq > 0) _headers.Add(new SignalingHeader(h.Substring(0, eq), Uri.UnescapeDataString(h.Substring(eq + 1))));
                }
            }
        }

        public SipUriParser(string scheme, string user, string host, int port)
        {
            Scheme = scheme;
            User = user;
            Host = host;
            Port = port;
        }

        public static bool TryParse(string uri, out SipUriParser parser)
        {
            try
            {
                parser = new SipUriParser(uri);
                return true;
            }
            catch (ArgumentException)
            {
                parser = null;
                return false;
            }
        }

        /// <summary>The header <paramref name="name"/> carried in the URI, or null.</summary>
        internal static SignalingHeader HeaderOf(string uri, string name)
        {
            return TryParse(uri, out SipUriParser parser) ? parser.FindHeader(name) : null;
        }

        public string Scheme { get; }
        public string User { get; set; }
        public string Host { get; }
        public int Port { get; }
        public string Parameters => String.Concat(_parameters.Select(p => ";" + p.Name + (p.Value == null ? "" : "=" + p.Value)));

        public string UserAtHost => Host == null ? User : User == null ? Host : User + "@" + Host;

        /// <summary>The number of a phone URI (a tel: URI or a SIP URI with user=phone).</summary>
        public string OpaquePart => User;

        /// <summary>The "opaque" URI parameter (e.g. app:voicemail).</summary>
        public string OpaqueUriParameter
        {
            get { return _parameters.FirstOrDefault(p => p.Name.Equals("opaque", StringComparison.OrdinalIgnoreCase))?.Value; }
            set
            {
                _parameters.RemoveAll(p => p.Name.Equals("opaque", StringComparison.OrdinalIgnoreCase));
                if (value != null) _parameters.Add(new SipUriParameter("opaque", value));
            }
        }

        /// <summary>A tel: URI, or a SIP URI naming a telephone number ("user=phone").</summary>
        public bool IsPhoneUri()
        {
            return Scheme == "tel" || _parameters.Any(p => p.Name.Equals("user", StringComparison.OrdinalIgnoreCase)
                && String.Equals(p.Value, "phone", StringComparison.OrdinalIgnoreCase));
        }

        public void AddParameter(SipUriParameter parameter)
        {
            _parameters.Add(parameter);
        }

        public void AddHeader(SignalingHeader header)
        {
            _headers.Add(header);
        }

        public SignalingHeader FindHeader(string name)
        {
            return _headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            var sb = new StringBuilder(Scheme).Append(':').Append(UserAtHost);
            if (Port > 0) sb.Append(':').Append(Port);
            sb.Append(Parameters);
            if (_headers.Count > 0)
                sb.Append('?').Append(String.Join("&", _headers.Select(h => h.Name + "=" + Uri.EscapeDataString(h.Value ?? ""))));
            return sb.ToString();
        }
    }

    /// <summary>Reads a header value of the form "[display] &lt;uri&gt;;param=value;...".</summary>
    public class SignalingHeaderParser
    {
        private readonly string _params;

        public SignalingHeaderParser(SignalingHeader header)
        {
            string value = header.Value ?? throw new ArgumentException("Header without value");
            int lt = value.IndexOf('<'), gt = value.IndexOf('>');
            if (lt >= 0 && gt > lt)
            {
                SipUriParser.TryParse(value.Substring(lt + 1, gt - lt - 1), out SipUriParser uri);
                Uri = uri;
                _params = value.Substring(gt + 1);
            }
            else
            {
                int semi = value.IndexOf(';');
                SipUriParser.TryParse(semi < 0 ? value : value.Substring(0, semi), out SipUriParser uri);
                Uri = uri;
                _params = semi < 0 ? "" : value.Substring(semi);
            }
        }

        public SipUriParser Uri { get; }

        public StringDictionary GetParameters()
        {
            var result = new StringDictionary();
            foreach (string p in _params.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = p.IndexOf('=');
                if (eq < 0) result[p.Trim()] = String.Empty;
                else result[p.Substring(0, eq).Trim()] = p.Substring(eq + 1).Trim().Trim('"');
            }
            return result;
        }
    }

    public static class ResponseCode
    {
        public static bool IsFailureResponse(int responseCode) => responseCode >= 300;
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
            if (parser.Scheme == "tel")
            {
                PhoneUri = uri;
                return;
            }
            Uri = parser.ToString();
            if (parser.IsPhoneUri()) PhoneUri = "tel:" + parser.User;
            UserAtHost = parser.UserAtHost;
        }

        /// <summary>A relative address (a user or number) is completed with the domain.</summary>
        public RealTimeAddress(string uri, string domain, string phoneContext)
            : this(uri.Contains(":") || String.IsNullOrEmpty(domain) ? uri : "sip:" + uri + "@" + domain) { }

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
    }

    public enum SipTransportType
    {
        None,
        Tcp,
        Tls,
        Udp
    }
}
