/*
 * Holds an agent URI and an ignore-presence flag, both set once in the constructor and readable
 * only through getter-only properties.
 */
namespace Ivr.Acd
{
    class AcdAgentCreateSettings
    {
        string _uri;
        bool _ignorePresence;

        public string Uri
        {
            get { return _uri; }
        }

        public bool IgnorePresence
        {
            get { return _ignorePresence; }
        }

        public AcdAgentCreateSettings(string uri, bool ignorePresence)
        {
            _uri = uri;
            _ignorePresence = ignorePresence;
        }
    }
}
