/*
 * Carries per-node validation failures. NodeErrorInfo holds a node's ID, name, error text and
 * exception, all fixed at construction. IvrNodeValidationException holds a list of these that is
 * never null, and its public constructors either add one entry for a single node or copy a
 * supplied list for several.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ivr.IvrTree
{
    /// <summary>
    /// Wrap node ID, name and validation exception
    /// </summary>
    internal class NodeErrorInfo
    {
        private string _id;
        private string _name;
        private string _errorText;
        private Exception _exception;

        public string Id
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string ErrorText
        {
            get { return _errorText; }
        }

        public Exception Exception
        {
            get { return _exception; }
        }

        public NodeErrorInfo(string id, string name, string errorText, Exception ex)
        {
            this._id = id;
            this._name = name;
            this._exception = ex;

            // Without an exception the text is kept as given. Otherwise the exception's message
            // and each inner exception's message are appended on their own lines; for example,
            // 'Bad node' with X wrapping Y gives 'Bad node', then 'Error: X', then 'Y'.
            if (ex == null)
            {
                this._errorText = errorText;
                return;
            }

            StringBuilder sb = new StringBuilder(errorText);

            sb.Append("\nError: ");
            sb.Append(ex.Message);

            for (Exception ex1 = ex.InnerException; ex1 != null; ex1 = ex1.InnerException)
            {
                sb.Append("\n");
                sb.Append(ex1.Message);
            }

            this._errorText = sb.ToString();
        }
    }

    /// <summary>
    /// Exception from IVR node create or validate
    /// </summary>
    internal class IvrNodeValidationException : Exception
    {
        // multiple nodes may list errors
        private List<NodeErrorInfo> _nodesErrorInfo;

        public  IEnumerable<NodeErrorInfo> NodesErrorInfo
        {
            get { return _nodesErrorInfo;}
        }

        /// <summary>
        /// Starts with an empty list so NodesErrorInfo is never null; the single-node constructor
        /// without an inner exception builds on it.
        /// </summary>
        private IvrNodeValidationException(string message) : base(message)
        {
            this._nodesErrorInfo = new List<NodeErrorInfo>();
        }

        // Args ctor is private to enforce node ID on error
        private IvrNodeValidationException(string message, Exception innerException) : base(message, innerException)
        {
            this._nodesErrorInfo = new List<NodeErrorInfo>();
        }

        // CTOR for single node reporing validation exception
        public IvrNodeValidationException(string message, Exception innerException, string nodeId, string nodeName)
            : this(message, innerException)
        {
            // The node's error text repeats the exception message, and NodeErrorInfo appends the
            // inner exception chain.
            this._nodesErrorInfo.Add(new NodeErrorInfo(nodeId, nodeName, message, innerException));
        }

        // CTOR for single node reporing validation exception
        public IvrNodeValidationException(string message, string nodeId, string nodeName)
            : this(message)
        {
            this._nodesErrorInfo.Add(new NodeErrorInfo(nodeId, nodeName, message, null));
        }

        // CTOR for multiple nodes errors
        public IvrNodeValidationException(string message, Exception innerException,
            IEnumerable<NodeErrorInfo> nodesErrorInfo)
            : this(message, innerException)
        {
            // A null list leaves NodesErrorInfo empty rather than null; entries are copied into
            // this exception's own list.
            if (nodesErrorInfo != null)
            {
                this._nodesErrorInfo.AddRange(nodesErrorInfo);
            }
        }
    }
}
