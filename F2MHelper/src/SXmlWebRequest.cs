namespace F2MHelper
{

    /// <summary>
    /// HTTP GET
    /// «rsp stat="ok / fail">
    /// «value1>data1«/value1>
    /// «value2>data2«/value2>
    /// «/rsp>
    /// </summary>
    public class SXmlWebRequest : SWebRequest
    {
        #region Constructors

        /// <summary>
        /// Builds the request url query
        /// </summary>
        /// <param name="_UriBuilder"></param>
        /// <param name="method"></param>
        /// <param name="query_dict"></param>
        public SXmlWebRequest(System.UriBuilder _UriBuilder, System.Enum method, System.Collections.Generic.Dictionary<string, object> query_dict) : base(_UriBuilder, method, query_dict)
        {
        }
        #endregion Constructors
    }
}
