/*
 * Tries to repair email subjects whose text was decoded with the wrong code page. GetSubject
 * returns the subject unchanged when the Unicode or Cyrillic checks pass, when the detected
 * language is en, ru or he, when IsEncoding finds a round trip, or when its Windows-1252 bytes
 * read as UTF-8 give the same text. Otherwise it re-decodes those bytes with each code page in
 * LanguageCountries, in list order. The first result whose detected language suits that entry is
 * returned. TrigramModel and Trigram hold ranked trigram lists that are searched linearly. Any
 * exception leaves the subject as is.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using NLog;

namespace M2FHM
{
    class LanguageSubjectDetector
    {
        private LanguageSubjectDetector()
        {
        }

        public static LanguageSubjectDetector Instance { get { return _instance; } }

        public string GetSubject(string subject)
        {
            try
            {
                logger.Info("Start to detect language of the subject: {0}", subject);
                // Either check passing returns the subject untouched, before any language
                // detection is run.
                if (IsUnicode(subject) || isCyrillic(subject))
                {
                    logger.Info("Detected IsUnicode or isCyrillic of the subject: {0}", subject);
                    return subject;
                }

                LanguageDetector ld = new LanguageDetector();
                string lc = GetLanguageCode(subject, ld);
                if (lc == null)
                {
                    logger.Warn("Failed to detect language of the subject: {0}. Use as is.", subject);
                    return subject;
                }
                // Subjects already detected as English, Russian or Hebrew are trusted and not
                // re-decoded.
                if (lc.Equals(CountryCode.en.ToString()) || lc.Equals(CountryCode.ru.ToString()) || lc.Equals(CountryCode.he.ToString()))
                {
                    logger.Info("Detected language CODE = {0} of the subject: {1}", lc, subject);
                    return subject;
                }
                logger.Debug("Start to Detect language CODE = {0} of the subject: {1}", lc, subject);

                if (IsEncoding(subject))
                    return subject;
                
                // Reinterprets the subject's Windows-1252 bytes as UTF-8. For plain ASCII such as
                // "Invoice", the bytes are the same in both encodings, so the strings match and
                // the subject is returned.
                Encoding latinEncode = Encoding.GetEncoding("Windows-1252");
                byte[] latinBytes = latinEncode.GetBytes(subject);
                Encoding utf8Encode = Encoding.GetEncoding("UTF-8");
                string newUTFStr = utf8Encode.GetString(latinBytes);
                if (subject.Equals(newUTFStr))
                {
                    return subject;
                }

                logger.Info("The subject ({0}) is encoded. try to decode by languages", subject);

                string decoded_subject = "";
                // List order matters: the first code page whose decoded text passes
                // GetEncodedSubject wins. If none passes, the original subject is returned at the
                // end.
                foreach (LanguageCountry code in LanguageCountries.Instance.Items)
                {
                    decoded_subject = GetEncodedSubject(ld, latinBytes, code);
                    if (!string.IsNullOrEmpty(decoded_subject))
                    {
                        logger.Info("Successful to decode the subject from ({0}) , to ({1}) ", subject, decoded_subject);
                        return decoded_subject;
                    }
                }
                
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get subject by language. Error = {0}.", ex.Message);
            }
            return subject;
        }

        public string GetEncodedSubject(LanguageDetector ld, byte[] latinBytes, LanguageCountry code)
        {
            Encoding enc = Encoding.GetEncoding(code.EncodingName);
            string dsubject = enc.GetString(latinBytes);
            string dlc = GetLanguageCode(dsubject, ld);
            // eu entries accept any language found in the detector's basic or extended Latin
            // lists, and he entries accept only "he". Entries with other codes always give null.
            if (code.Code == CountryCode.eu)
            {
                if (ld.BASIC_LATIN.Contains(dlc) || ld.EXTENDED_LATIN.Contains(dlc))
                {
                    return dsubject;
                }
            }
            if (code.Code == CountryCode.he && dlc.Equals(CountryCode.he.ToString()))
            {
                return dsubject;
            }
            return null;

        }

        public bool IsUnicode(string input)
        {
            // Returns false at the first character that takes exactly two bytes in GB18030, as
            // many CJK characters do. ASCII takes one byte, and an empty string returns true.
            foreach (char c in input)
            {
                string s = c.ToString();
                Encoding e = Encoding.GetEncoding("GB18030");

                if (e.GetByteCount(s) == 2)
                    return false;
            }
            return true;
        }

        public bool isCyrillic(string input)
        {
            // True when any character falls in the Unicode Cyrillic block.
            return Regex.IsMatch(input, @"\p{IsCyrillic}");
        }

        public string GetLanguageCode(string input, LanguageDetector ld)
        {
            // A null detector is replaced with a new one, so callers may pass null.
            if (ld == null)
                ld = new LanguageDetector();

            return ld.Detect(input);
        }

        protected bool IsEncoding(string subject)
        {
            try
            {
                // Tries every encoding installed on the system. One that fails is logged and
                // skipped, and the outer catch hides a failure to list encodings.
                foreach (EncodingInfo ei in Encoding.GetEncodings())
                {
                    try
                    {
                        Encoding e = ei.GetEncoding();
                        detectLang(subject, e);
                        if (detectLang(subject, e))
                            return true;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to detect subject: {0} encoding from : {1}. Error: {2}", subject, ei.DisplayName, ex.Message);
                    }
                }
            }
            catch { }
            return false;
        }

         protected bool detectLang(string subject, Encoding e)
        {
            // Encodes with e and decodes with each listed code page. It returns true on the first
            // exact round trip; for example, an ASCII-only subject under Windows-1252 matches at
            // the first entry.
            byte[] latinBytes = e.GetBytes(subject);
            string newUTFStr = "";
            string enc = "";
            foreach (var code in LanguageCountries.Instance.Items)
            {
                try {
                    enc = code.EncodingName;
                     newUTFStr = Encoding.GetEncoding(enc).GetString(latinBytes);
                     if (subject.Equals(newUTFStr))
                     {
                         logger.Info("Detected subject language encode: {0} of the subject: {1}. Encoding Name: {2}, Encoding Code: {3}", e.EncodingName, subject, enc, code.Code);
                         return true;
                     }
                     logger.Trace("Failed to detect subject: {0}, by encoding: {1}. Encoded subject: {2}", subject, enc, newUTFStr);
                }
                catch(Exception ex){
                    logger.Error("Failed to detect subject: {0} encoding. Error: {1}", subject, ex.Message);
                }
            }
            return false;
             
        }
        protected static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly LanguageSubjectDetector _instance = new LanguageSubjectDetector();

    }
    public class LanguageCountries
    {
        private LanguageCountries()
        {
            Init();
        }
        public static  LanguageCountries Instance { get { return _instance; } }

        protected void Init()
        {
            List<LanguageCountry> items = new List<LanguageCountry>();

            // Windows code pages tried in this order, each paired with the language
            // GetEncodedSubject expects after decoding.
            items.Add(new LanguageCountry("Windows-1250", CountryCode.eu));
            items.Add(new LanguageCountry("Windows-1251", CountryCode.eu));
            items.Add(new LanguageCountry("Windows-1252", CountryCode.eu));
            items.Add(new LanguageCountry("Windows-1253", CountryCode.el));
            items.Add(new LanguageCountry("Windows-1254", CountryCode.tr));
            items.Add(new LanguageCountry("Windows-1255", CountryCode.he));
            items.Add(new LanguageCountry("Windows-1256", CountryCode.ar));
            items.Add(new LanguageCountry("Windows-1257", CountryCode.lv));
            
            Items = items;

        }

        private static readonly LanguageCountries _instance = new LanguageCountries();
        public List<LanguageCountry> Items { get; private set; }
    }
    public class LanguageCountry
    {
        public LanguageCountry(string encodingname, CountryCode language)
        { 
            EncodingName = encodingname;
            Code = language;
        }
        public CountryCode Code { get; private set; }
        public string EncodingName { get; private set; }
    }

    public class TrigramModel
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TrigramModel"/> class.
        /// </summary>
        /// <param name="trigramsAndCounts">
        /// The trigrams and counts.
        /// </param>
        public TrigramModel(Hashtable trigramsAndCounts)
        {
            List<string> keyList = new List<string>();
            List<int> countList = new List<int>();
            // Hashtable enumeration order is not defined; sorting below gives the final order.
            foreach (string key in trigramsAndCounts.Keys)
            {
                keyList.Add(key);

                //  trigramsAndCounts[key] <-- this is important. Otherwise the basic ordering  
                // from the  hashed structure would be preserved - and it is not well defined.
                countList.Add((int)trigramsAndCounts[key]);
            }
            string[] items = keyList.ToArray();
            int[] counts = countList.ToArray();
            // Sorts counts ascending, moving each trigram with its count, then reverses both
            // arrays so the highest count comes first.
            Array.Sort<int, string>(counts, items);
            Array.Reverse(items);
            Array.Reverse(counts);
            List<Trigram> trigramList = new List<Trigram>();
            for (int j = 0; j < items.Length; j++)
            {
                trigramList.Add(new Trigram(items[j], counts[j]));
            }
            this.trigrams = trigramList.ToArray();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TrigramModel"/> class.
        /// </summary>
        /// <param name="tgrams">
        /// The tgrams.
        /// </param>
        public TrigramModel(string[] tgrams)
        {
            List<string> keyList = new List<string>();
            List<int> scoreList = new List<int>();
            int position = 0;
            foreach (string item in tgrams)
            {
                keyList.Add(item);
                // The score is the input position, so after the sort and reverse the last input
                // comes first. For example, ["abc","bcd","cde"] becomes cde:2, bcd:1, abc:0.
                scoreList.Add(position++);
            }
            string[] items = keyList.ToArray();
            int[] scores = scoreList.ToArray();
            Array.Sort<int, string>(scores, items);
            Array.Reverse(items);
            Array.Reverse(scores);
            List<Trigram> trigramList = new List<Trigram>();
            for (int j = 0; j < items.Length; j++)
            {
                trigramList.Add(new Trigram(items[j], scores[j]));
            }
            this.trigrams = trigramList.ToArray();
        }

        #endregion

        #region Fields

        private Trigram[] trigrams;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets Trigrams.
        /// </summary>
        public Trigram[] Trigrams
        {
            get
            {
                return this.trigrams;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Linear scan using ordinal string equality.
        /// </summary>
        public bool HasTrigram(string trigram)
        {
            foreach (Trigram item in trigrams)
            {
                if (item.t == trigram)
                    return true;
            }
            return false;
        }
        
        public int GetScore(string trigram)
        {
            foreach (Trigram item in trigrams)
            {
                if (item.t == trigram)
                    return item.score;
            }
            // Throws when the trigram is absent; HasTrigram tests the same condition without
            // throwing.
            throw new System.Exception("No score found for '" + trigram + "'");
        }

        #endregion
    }
    public class Trigram
    {
        /// <summary>
        /// t is the trigram text; score is its count or its input position, depending on the
        /// constructor used.
        /// </summary>
        public string t;
        public int score;
        public Trigram(string t, int s)
        {
            this.t = t;
            this.score = s;
        }
    }

}
