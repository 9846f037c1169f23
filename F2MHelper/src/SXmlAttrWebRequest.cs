namespace F2MHelper
{
    /// <summary>
    /// HTTP GET whose answer carries its data in the attributes of the rsp children:
    /// «rsp stat="ok"» «item name="a" value="1"/» «/rsp»
    /// Items holds those children as elements.
    /// </summary>
    public class SXmlAttrWebRequest : SWebRequest
    {
        public SXmlAttrWebRequest(System.UriBuilder _UriBuilder, System.Enum method, System.Collections.Generic.Dictionary<string, object> query_dict) : base(_UriBuilder, method, query_dict)
        {
        }

        public new System.Xml.Linq.XElement[] Items { get; protected set; }

        protected override void LoadItems()
        {
            this.Items = this.Elements == null ? null : System.Linq.Enumerable.ToArray(this.Elements);
        }

        public override bool IsValid()
        {
            this.Items = null;
            this.LoadResponse();
            return this.Items != null;
        }
    }
}
