// Stands in for the hMailServer COM API (Messages, Message, Attachments, Attachment): an account's
// messages are the .eml files in its folder, read and written with MimeKit. A file dropped in with a
// name that is not a number is delivered: it is renamed to the next id, one above the highest id ever
// given (kept in the store's lastid file, as the server's database keeps it), so an id never comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace hMailServer
{
    public interface IInterfaceMessage
    {
        long ID { get; }
    }

    public class Messages
    {
        private readonly List<Message> _items;

        internal Messages(string folder)
        {
            _items = new List<Message>();
            if (!Directory.Exists(folder)) { return; }
            var files = Directory.GetFiles(folder, "*.eml");
            string last = Path.Combine(Application.DataDirectory, "lastid");
            long next = Math.Max(files.Select(f => Id(f)).DefaultIfEmpty(0).Max(), File.Exists(last) ? long.Parse(File.ReadAllText(last)) : 0) + 1;
            foreach (var file in files.Where(f => Id(f) == 0).OrderBy(f => File.GetLastWriteTimeUtc(f)))
            {
                File.WriteAllText(last, next.ToString());
                File.Move(file, Path.Combine(folder, (next++) + ".eml"));
            }
            _items = Directory.GetFiles(folder, "*.eml").Select(f => new Message(f, Id(f))).Where(m => m.ID > 0).OrderBy(m => m.ID).ToList();
        }

        private static long Id(string file)
        {
            long id;
            return long.TryParse(Path.GetFileNameWithoutExtension(file), out id) && id > 0 ? id : 0;
        }

        public int Count { get { return _items.Count; } }

        public Message this[int index] { get { return _items[index]; } }

        public Message get_ItemByDBID(long id)
        {
            var msg = _items.FirstOrDefault(m => m.ID == id && File.Exists(m.Filename));
            if (null == msg) { throw new ArgumentException("No message with id " + id); }
            return msg;
        }

        public void DeleteByDBID(long id)
        {
            File.Delete(get_ItemByDBID(id).Filename);
            _items.RemoveAll(m => m.ID == id);
        }
    }

    public class Message : IInterfaceMessage
    {
        private MimeMessage _mime;
        private Attachments _attachments;

        internal Message(string filename, long id)
        {
            Filename = filename;
            ID = id;
        }

        public long ID { get; private set; }
        public string Filename { get; private set; }

        private MimeMessage Mime
        {
            get
            {
                if (null == _mime) { _mime = MimeMessage.Load(Filename); }
                return _mime;
            }
        }

        public string From { get { return Mime.From.ToString(); } }
        public string FromAddress { get { var mb = Mime.From.Mailboxes.FirstOrDefault(); return null == mb ? "" : mb.Address; } }
        public string To { get { return Mime.To.ToString(); } }
        public string CC { get { return Mime.Cc.ToString(); } }
        public string Subject { get { return Mime.Subject ?? ""; } }
        public string Date { get { return Mime.Headers[HeaderId.Date] ?? ""; } }
        public string Body { get { return Mime.TextBody ?? ""; } }
        public string HTMLBody { get { return Mime.HtmlBody ?? ""; } }

        /// <summary>The Date header, else the time the file was written, as "yyyy-MM-dd HH:mm:ss".</summary>
        public string InternalDate
        {
            get
            {
                DateTime date = Mime.Headers.Contains(HeaderId.Date) ? Mime.Date.LocalDateTime : File.GetLastWriteTime(Filename);
                return date.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        public Attachments Attachments
        {
            get
            {
                if (null == _attachments) { _attachments = new Attachments(Mime.Attachments.OfType<MimePart>()); }
                return _attachments;
            }
        }

        /// <summary>Writes the bodies and the current attachments back to the message file.</summary>
        public void Save()
        {
            var builder = new BodyBuilder { TextBody = Mime.TextBody, HtmlBody = Mime.HtmlBody };
            foreach (var part in Attachments.Parts) { builder.Attachments.Add(part); }
            Mime.Body = builder.ToMessageBody();
            Mime.WriteTo(Filename);
        }
    }

    public class Attachments
    {
        private readonly List<Attachment> _items = new List<Attachment>();

        internal Attachments(IEnumerable<MimePart> parts)
        {
            foreach (var part in parts) { _items.Add(new Attachment(this, part)); }
        }

        internal IEnumerable<MimeEntity> Parts { get { return _items.Select(a => a.Part); } }

        public int Count { get { return _items.Count; } }

        public Attachment this[int index] { get { return _items[index]; } }

        /// <summary>Attaches a copy of the file; Message.Save writes it to the message.</summary>
        public Attachment Add(string filename)
        {
            var part = new MimePart(MimeTypes.GetMimeType(filename))
            {
                Content = new MimeContent(new MemoryStream(File.ReadAllBytes(filename))),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = Path.GetFileName(filename)
            };
            var att = new Attachment(this, part);
            _items.Add(att);
            return att;
        }

        internal void Remove(Attachment att) { _items.Remove(att); }
    }

    public class Attachment
    {
        private readonly Attachments _owner;

        internal Attachment(Attachments owner, MimePart part) { _owner = owner; Part = part; }

        internal MimePart Part { get; private set; }

        public string Filename { get { return Part.FileName ?? ""; } }

        public void SaveAs(string path)
        {
            using (var stream = File.Create(path)) { Part.Content.DecodeTo(stream); }
        }

        /// <summary>Removes the attachment; Message.Save writes the change to the message.</summary>
        public void Delete() { _owner.Remove(this); }
    }
}
