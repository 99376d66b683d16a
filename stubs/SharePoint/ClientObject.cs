// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Reflection;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A view on one piece of tenant data; a failed lookup gives an object without data and an error for ExecuteQuery.</summary>
    public class ClientObject
    {
        internal readonly object Raw;
        internal readonly string Error;

        internal ClientObject(ClientRuntimeContext context, object raw, string error)
        {
            Context = context;
            Raw = raw;
            Error = error;
        }

        public ClientRuntimeContext Context { get; private set; }
        public bool? ServerObjectIsNull => Error != null ? (bool?)null : Raw == null;

        /// <summary>
        /// Data is read at once, with no Load or ExecuteQuery needed, unlike CSOM, which throws
        /// PropertyOrFieldNotInitializedException for a property not yet loaded; a missing object
        /// throws ServerException here instead.
        /// </summary>
        internal T D<T>() where T : class
        {
            if (Raw == null) throw new ServerException(Error ?? "The object does not exist on the server.");
            return (T)Raw;
        }

        internal static T Create<T>(ClientRuntimeContext context, object raw, string error) where T : ClientObject
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            return (T)Activator.CreateInstance(typeof(T), flags, null, new[] { context, raw, error }, null);
        }

        internal T Child<T>(Func<object> get, string notFound) where T : ClientObject
        {
            if (Raw == null)
            {
                var msg = Error ?? "The object does not exist on the server.";
                if (Error == null) Fail(msg);
                return Create<T>(Context, null, msg);
            }
            object r;
            lock (SharePointStandIn.Sync) r = get();
            if (r == null && notFound != null)
            {
                Fail(notFound);
                return Create<T>(Context, null, notFound);
            }
            return Create<T>(Context, r, null);
        }

        internal void Fail(string message)
        {
            Context.AddError(new ServerException(message));
        }
    }
}
