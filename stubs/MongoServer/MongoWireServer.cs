// Stand-in for a MongoDB server (mongod): keeps its databases in memory and answers, over the MongoDB wire
// protocol on 127.0.0.1, the commands that MongoDB.Driver 2.30 sends for the calls the project makes: the
// hello/isMaster handshake (OP_QUERY and OP_MSG), insert, find with a filter, getMore, killCursors and delete.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    /// <summary>
    /// A MongoDB server on loopback. Port 0 takes a free port; Port tells which one after Start.
    /// </summary>
    public class MongoWireServer
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;
        private const int MaxBsonObjectSize = 16 * 1024 * 1024;

        private class Cursor
        {
            public string Namespace;
            public List<BsonDocument> Documents;
            public int Position;
        }

        private readonly object _sync = new object();
        private readonly Dictionary<string, List<BsonDocument>> _collections = new Dictionary<string, List<BsonDocument>>();
        /// <summary>
        /// Cursors stay here until their last batch is sent or killCursors removes them. mongod
        /// also drops a cursor left idle for ten minutes, which this stub never does.
        /// </summary>
        private readonly Dictionary<long, Cursor> _cursors = new Dictionary<long, Cursor>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly int _requestedPort;
        private TcpListener _listener;
        private long _lastCursorId;
        private int _lastConnectionId;
        private int _lastRequestId;

        public MongoWireServer(int port = 0)
        {
            _requestedPort = port;
        }

        public int Port { get; private set; }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptConnections) { IsBackground = true, Name = "MongoServer accept" }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        private void AcceptConnections()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "MongoServer connection" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            int connectionId = Interlocked.Increment(ref _lastConnectionId);
            try
            {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                while (true)
                {
                    int length = reader.ReadInt32();
                    int requestId = reader.ReadInt32();
                    reader.ReadInt32();
                    int opCode = reader.ReadInt32();
                    byte[] body = reader.ReadBytes(length - 16);
                    if (body.Length != length - 16)
                    {
                        return;
                    }

                    byte[] reply;
                    if (opCode == OpQuery)
                    {
                        reply = ReplyToQuery(body, requestId, connectionId);
                    }
                    else if (opCode == OpMsg)
                    {
                        reply = ReplyToMessage(body, requestId, connectionId);
                    }
                    else
                    {
                        return;
                    }

                    if (reply != null)
                    {
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Close();
            }
        }

        // OP_QUERY on "<db>.$cmd": the driver's first handshake on each connection.
        private byte[] ReplyToQuery(byte[] body, int requestId, int connectionId)
        {
            int position = 4;
            int nameEnd = Array.IndexOf(body, (byte)0, position);
            string fullName = System.Text.Encoding.UTF8.GetString(body, position, nameEnd - position);
            position = nameEnd + 1 + 8;
            var query = ReadDocument(body, ref position);
            if (query.ElementCount > 0 && query.GetElement(0).Name == "$query")
            {
                query = query[0].AsBsonDocument;
            }

            var result = RunCommand(query, fullName.Substring(0, fullName.IndexOf('.')), connectionId);
            return Frame(requestId, OpReply, writer =>
            {
                writer.Write(0);
                writer.Write(0L);
                writer.Write(0);
                writer.Write(1);
                writer.Write(result.ToBson());
            });
        }

        // OP_MSG: a body section (kind 0) and document sequences (kind 1) that join the command as arrays.
        private byte[] ReplyToMessage(byte[] body, int requestId, int connectionId)
        {
            uint flags = BitConverter.ToUInt32(body, 0);
            // Bit 0 of the flags marks a trailing CRC-32C checksum. This stub skips those four
            // bytes without checking them, whereas mongod verifies the checksum.
            int end = body.Length - ((flags & 1) != 0 ? 4 : 0);
            int position = 4;
            BsonDocument command = null;
            var sequences = new List<BsonElement>();
            while (position < end)
            {
                byte kind = body[position++];
                if (kind == 0)
                {
                    command = ReadDocument(body, ref position);
                }
                else
                {
                    int sectionEnd = position + BitConverter.ToInt32(body, position);
                    position += 4;
                    int nameEnd = Array.IndexOf(body, (byte)0, position);
                    string identifier = System.Text.Encoding.UTF8.GetString(body, position, nameEnd - position);
                    position = nameEnd + 1;
                    var documents = new BsonArray();
                    while (position < sectionEnd)
                    {
                        documents.Add(ReadDocument(body, ref position));
                    }
                    sequences.Add(new BsonElement(identifier, documents));
                }
            }
            foreach (var sequence in sequences)
            {
                command[sequence.Name] = sequence.Value;
            }

            var result = RunCommand(command, command.GetValue("$db", "admin").AsString, connectionId);
            if ((flags & 2) != 0)
            {
                // moreToCome: the client wants no answer
                return null;
            }
            return Frame(requestId, OpMsg, writer =>
            {
                writer.Write(0);
                writer.Write((byte)0);
                writer.Write(result.ToBson());
            });
        }

        private static BsonDocument ReadDocument(byte[] body, ref int position)
        {
            int size = BitConverter.ToInt32(body, position);
            var document = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(body, position, size));
            position += size;
            return document;
        }

        private byte[] Frame(int responseTo, int opCode, Action<BinaryWriter> writeBody)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write(0);
            writer.Write(Interlocked.Increment(ref _lastRequestId));
            writer.Write(responseTo);
            writer.Write(opCode);
            writeBody(writer);
            writer.Flush();
            byte[] message = buffer.ToArray();
            BitConverter.GetBytes(message.Length).CopyTo(message, 0);
            return message;
        }

        private BsonDocument RunCommand(BsonDocument command, string database, int connectionId)
        {
            string name = command.GetElement(0).Name;
            try
            {
                switch (name.ToLowerInvariant())
                {
                    case "hello":
                    case "ismaster":
                        // The reply has no logicalSessionTimeoutMinutes, which a standalone mongod
                        // sends. Without that field the driver treats sessions as unsupported.
                        return new BsonDocument
                        {
                            { name == "hello" ? "isWritablePrimary" : "ismaster", true },
                            { "helloOk", true },
                            { "maxBsonObjectSize", MaxBsonObjectSize },
                            { "maxMessageSizeBytes", 48000000 },
                            { "maxWriteBatchSize", 100000 },
                            { "localTime", DateTime.UtcNow },
                            { "connectionId", connectionId },
                            { "minWireVersion", 0 },
                            { "maxWireVersion", 17 },
                            { "readOnly", false },
                            { "ok", 1.0 }
                        };
                    case "buildinfo":
                        return new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } }, { "ok", 1.0 } };
                    case "ping":
                    case "endsessions":
                        return new BsonDocument("ok", 1.0);
                    case "insert":
                        return Insert(database, command);
                    case "find":
                        return Find(database, command);
                    case "getmore":
                        return GetMore(command);
                    case "killcursors":
                        return KillCursors(command);
                    case "delete":
                        return Delete(database, command);
                    default:
                        return Error(59, "CommandNotFound", "no such command: '" + name + "'");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing field or a value of the wrong type, comes back
                // as code 2 BadValue with its message. mongod answers such cases with error codes
                // of their own, such as TypeMismatch.
                return Error(2, "BadValue", ex.Message);
            }
        }

        private static BsonDocument Error(int code, string codeName, string message)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
        }

        private List<BsonDocument> Collection(string database, string name)
        {
            string key = database + "." + name;
            if (!_collections.TryGetValue(key, out var documents))
            {
                documents = new List<BsonDocument>();
                _collections.Add(key, documents);
            }
            return documents;
        }

        private BsonDocument Insert(string database, BsonDocument command)
        {
            var documents = command["documents"].AsBsonArray;
            lock (_sync)
            {
                var collection = Collection(database, command[0].AsString);
                // Each document is appended as sent, so a repeated _id is stored a second time;
                // mongod refuses it with a duplicate key error (code 11000).
                foreach (BsonDocument document in documents)
                {
                    if (!document.Contains("_id"))
                    {
                        document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    }
                    collection.Add(document);
                }
            }
            return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
        }

        private BsonDocument Find(string database, BsonDocument command)
        {
            string name = command[0].AsString;
            // Only filter, skip, limit and batchSize are read from the command. Unlike mongod,
            // this stub ignores sort, projection and singleBatch, so results keep insertion order
            // and a cursor may stay open where mongod would close it.
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            IEnumerable<BsonDocument> found;
            lock (_sync)
            {
                found = Collection(database, name).Where(document => Filter.Matches(document, filter)).ToList();
            }
            if (command.Contains("skip"))
            {
                found = found.Skip(command["skip"].ToInt32());
            }
            if (command.Contains("limit") && command["limit"].ToInt32() != 0)
            {
                found = found.Take(Math.Abs(command["limit"].ToInt32()));
            }

            var cursor = new Cursor { Namespace = database + "." + name, Documents = found.ToList() };
            int batchSize = command.Contains("batchSize") ? command["batchSize"].ToInt32() : 101;
            return NextBatch(cursor, 0, batchSize, "firstBatch");
        }

        private BsonDocument GetMore(BsonDocument command)
        {
            long id = command[0].ToInt64();
            Cursor cursor;
            lock (_sync)
            {
                if (!_cursors.TryGetValue(id, out cursor))
                {
                    return Error(43, "CursorNotFound", "cursor id " + id + " not found");
                }
            }
            int batchSize = command.Contains("batchSize") ? command["batchSize"].ToInt32() : 0;
            return NextBatch(cursor, id, batchSize, "nextBatch");
        }

        // Takes up to batchSize documents (0: no count limit) that fit in one reply; keeps the cursor while more are left.
        private BsonDocument NextBatch(Cursor cursor, long id, int batchSize, string batchName)
        {
            var batch = new BsonArray();
            int size = 0;
            while (cursor.Position < cursor.Documents.Count && (batchSize <= 0 || batch.Count < batchSize))
            {
                int documentSize = cursor.Documents[cursor.Position].ToBson().Length;
                if (batch.Count > 0 && size + documentSize > MaxBsonObjectSize - 65536)
                {
                    break;
                }
                batch.Add(cursor.Documents[cursor.Position++]);
                size += documentSize;
            }

            lock (_sync)
            {
                if (cursor.Position < cursor.Documents.Count)
                {
                    if (id == 0)
                    {
                        id = ++_lastCursorId;
                        _cursors.Add(id, cursor);
                    }
                }
                else
                {
                    _cursors.Remove(id);
                    id = 0;
                }
            }
            var cursorDocument = new BsonDocument { { batchName, batch }, { "id", id }, { "ns", cursor.Namespace } };
            return new BsonDocument { { "cursor", cursorDocument }, { "ok", 1.0 } };
        }

        private BsonDocument KillCursors(BsonDocument command)
        {
            var killed = new BsonArray();
            var notFound = new BsonArray();
            lock (_sync)
            {
                foreach (var id in command["cursors"].AsBsonArray)
                {
                    (_cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
                }
            }
            return new BsonDocument
            {
                { "cursorsKilled", killed }, { "cursorsNotFound", notFound },
                { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }, { "ok", 1.0 }
            };
        }

        private BsonDocument Delete(string database, BsonDocument command)
        {
            int deleted = 0;
            lock (_sync)
            {
                var collection = Collection(database, command[0].AsString);
                foreach (BsonDocument statement in command["deletes"].AsBsonArray)
                {
                    var filter = statement["q"].AsBsonDocument;
                    if (statement.GetValue("limit", 0).ToInt32() == 1)
                    {
                        int index = collection.FindIndex(document => Filter.Matches(document, filter));
                        if (index >= 0)
                        {
                            collection.RemoveAt(index);
                            deleted++;
                        }
                    }
                    else
                    {
                        deleted += collection.RemoveAll(document => Filter.Matches(document, filter));
                    }
                }
            }
            return new BsonDocument { { "n", deleted }, { "ok", 1.0 } };
        }
    }
}
