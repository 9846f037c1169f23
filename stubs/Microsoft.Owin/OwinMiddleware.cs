// Replacement for Katana's Microsoft.Owin.OwinMiddleware: the base of middleware that works on
// IOwinContext and hands on to Next.
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }
}
