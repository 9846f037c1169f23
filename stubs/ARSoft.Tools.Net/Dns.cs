// Stand-in for ARSoft.Tools.Net (DNS library; the served package targets newer frameworks only): domain
// names and a DNS client that asks the system's name server (first "nameserver" of /etc/resolv.conf, or
// 127.0.0.1) for SRV records over UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ARSoft.Tools.Net
{
    public class DomainName
    {
        private DomainName(string[] labels)
        {
            Labels = labels;
        }

        public string[] Labels { get; }

        public static DomainName Parse(string name)
        {
            if (String.IsNullOrWhiteSpace(name)) throw new ArgumentException("Empty domain name", nameof(name));
            var labels = name.TrimEnd('.').Split('.');
            if (labels.Any(l => l.Length == 0 || l.Length > 63)) throw new ArgumentException("Invalid domain name: " + name, nameof(name));
            return new DomainName(labels);
        }

        public override string ToString() => String.Join(".", Labels) + ".";
    }
}

namespace ARSoft.Tools.Net.Dns
{
    public enum RecordType : ushort
    {
        A = 1,
        Srv = 33
    }

    public enum RecordClass : ushort
    {
        INet = 1
    }

    public enum ReturnCode
    {
        NoError = 0,
        FormatError = 1,
        ServerFailure = 2,
        NxDomain = 3,
        NotImplemented = 4,
        Refused = 5
    }

    public abstract class DnsRecordBase
    {
        public DomainName Name { get; internal set; }
        public RecordType RecordType { get; internal set; }
        public int TimeToLive { get; internal set; }
    }

    public class SrvRecord : DnsRecordBase
    {
        public ushort Priority { get; internal set; }
        public ushort Weight { get; internal set; }
        public ushort Port { get; internal set; }
        public string Target { get; internal set; }

        public override string ToString() => $"{Name} {TimeToLive} IN SRV {Priority} {Weight} {Port} {Target}";
    }

    public class DnsMessage
    {
        public ReturnCode ReturnCode { get; internal set; }
        public List<DnsRecordBase> AnswerRecords { get; } = new List<DnsRecordBase>();
    }

    public class DnsClient
    {
        private readonly IPAddress _server;
        private readonly int _timeoutMs;

        public DnsClient(IPAddress server, int queryTimeout)
        {
            _server = server;
            _timeoutMs = queryTimeout;
        }

        public static DnsClient Default { get; } = new DnsClient(SystemNameServer(), 5000);

        private static IPAddress SystemNameServer()
        {
            try
            {
                // This stub reads only the first valid nameserver line of /etc/resolv.conf, or
                // else uses 127.0.0.1. The library instead reads the system's configured DNS
                // servers and can use more than one.
                foreach (string line in File.ReadAllLines("/etc/resolv.conf"))
                {
                    var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && parts[0] == "nameserver" && IPAddress.TryParse(parts[1], out IPAddress address)) return address;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return IPAddress.Loopback;
        }

        public async Task<DnsMessage> ResolveAsync(DomainName name, RecordType recordType = RecordType.A, RecordClass recordClass = RecordClass.INet)
        {
            ushort id = (ushort)new Random().Next(ushort.MaxValue);
            byte[] query = BuildQuery(id, name, recordType, recordClass);
            // This stub sends each query once, over UDP only, and never switches to TCP. The
            // library retries over TCP when an answer comes back truncated.
            using (var udp = new UdpClient(_server.AddressFamily))
            {
                await udp.SendAsync(query, query.Length, new IPEndPoint(_server, 53)).ConfigureAwait(false);
                var receive = udp.ReceiveAsync();
                if (await Task.WhenAny(receive, Task.Delay(_timeoutMs)).ConfigureAwait(false) != receive)
                    throw new TimeoutException("DNS query timed out: " + name);
                return Parse(receive.Result.Buffer, id);
            }
        }

        private static byte[] BuildQuery(ushort id, DomainName name, RecordType type, RecordClass cls)
        {
            var ms = new MemoryStream();
            WriteUInt16(ms, id);
            WriteUInt16(ms, 0x0100); // recursion desired
            WriteUInt16(ms, 1);
            WriteUInt16(ms, 0);
            WriteUInt16(ms, 0);
            WriteUInt16(ms, 0);
            foreach (string label in name.Labels)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(label);
                ms.WriteByte((byte)bytes.Length);
                ms.Write(bytes, 0, bytes.Length);
            }
            ms.WriteByte(0);
            WriteUInt16(ms, (ushort)type);
            WriteUInt16(ms, (ushort)cls);
            return ms.ToArray();
        }

        private static void WriteUInt16(Stream s, ushort value)
        {
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)value);
        }

        private static ushort ReadUInt16(byte[] data, int pos) => (ushort)((data[pos] << 8) | data[pos + 1]);

        private static DnsMessage Parse(byte[] data, ushort id)
        {
            if (data.Length < 12 || ReadUInt16(data, 0) != id) throw new InvalidDataException("Unexpected DNS response");
            var message = new DnsMessage { ReturnCode = (ReturnCode)(data[3] & 0x0F) };
            int questions = ReadUInt16(data, 4), answers = ReadUInt16(data, 6);
            int pos = 12;
            for (int i = 0; i < questions; i++)
            {
                ReadName(data, ref pos);
                pos += 4;
            }
            for (int i = 0; i < answers; i++)
            {
                string owner = ReadName(data, ref pos);
                var type = (RecordType)ReadUInt16(data, pos);
                int ttl = (data[pos + 4] << 24) | (data[pos + 5] << 16) | (data[pos + 6] << 8) | data[pos + 7];
                int length = ReadUInt16(data, pos + 8);
                pos += 10;
                // This stub keeps only SRV answers and skips A and all other types. The library
                // adds every answer to AnswerRecords as its typed record.
                if (type == RecordType.Srv)
                {
                    int rdata = pos + 6;
                    // Here Target is a string with the trailing dot removed. The library's
                    // SrvRecord.Target is a DomainName.
                    message.AnswerRecords.Add(new SrvRecord
                    {
                        Name = DomainName.Parse(owner),
                        RecordType = type,
                        TimeToLive = ttl,
                        Priority = ReadUInt16(data, pos),
                        Weight = ReadUInt16(data, pos + 2),
                        Port = ReadUInt16(data, pos + 4),
                        Target = ReadName(data, ref rdata).TrimEnd('.')
                    });
                }
                pos += length;
            }
            return message;
        }

        /// <summary>Reads a (possibly compressed) name at pos and moves pos past it.</summary>
        private static string ReadName(byte[] data, ref int pos)
        {
            var labels = new List<string>();
            int cursor = pos;
            bool jumped = false;
            for (int hops = 0; hops < 64; hops++)
            {
                int length = data[cursor];
                if (length == 0)
                {
                    if (!jumped) pos = cursor + 1;
                    return String.Join(".", labels);
                }
                if ((length & 0xC0) == 0xC0)
                {
                    if (!jumped) pos = cursor + 2;
                    jumped = true;
                    cursor = ((length & 0x3F) << 8) | data[cursor + 1];
                    continue;
                }
                labels.Add(Encoding.ASCII.GetString(data, cursor + 1, length));
                cursor += length + 1;
            }
            throw new InvalidDataException("DNS name too long");
        }
    }
}
