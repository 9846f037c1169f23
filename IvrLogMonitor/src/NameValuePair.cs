namespace IvrLogMonitor
{
    /// <summary>
    /// Pairs of  name, value to be included in the request body
    /// </summary>
    class NameValuePair
    {
        /// <summary>
        /// Name is the form field key. Value is sent url-encoded in the POST body.
        /// </summary>
        public NameValuePair() { }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
