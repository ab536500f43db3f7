/*
 * Exposes customers over JSON HTTP: login, get by id, save, find by pattern and a generic query,
 * each using the per-thread ExampleManager. AuthorizationBehavior wraps every dispatched
 * operation. Before an operation runs, the wrapper tags the request with the operation name, adds
 * the caller's address when the host gave none, and calls the authorization manager built for
 * ExampleManager and ICustomerService. An exception from an operation becomes a 500 response with
 * a one-line message and is not passed on.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using Zalvalin.Frame;

namespace Example
{
    [ServiceContract]
    [ServiceKnownType("GetKnownTypes", typeof(KnownTypeProvider))]
    public interface ICustomerService
    {
        [OperationContract, WebGet(UriTemplate = "Login", ResponseFormat = WebMessageFormat.Json)]
        string Login();

        [OperationContract, WebGet(UriTemplate = "GetData/{id}", ResponseFormat = WebMessageFormat.Json)]
        Customer GetData(string id);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "PostData", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        long PostData(Customer customer);

        /// <summary>
        /// Of the contract's operations, only Find carries an AccessLevel attribute.
        /// </summary>
        [AccessLevel(AccessLevel.User)]
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "Find", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Customer[] Find(string pattern);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "ExecuteQuery", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        QueryResult ExecuteQuery(Query query);
    }

    /// <summary>
    /// Each operation runs with the manager that the authorization manager made for its request.
    /// </summary>
    public class CustomerService : ICustomerService
    {
        /// <summary>
        /// The cast throws InvalidCastException if the thread's manager is another EntityManager
        /// type, and yields null if none is set.
        /// </summary>
        private static ExampleManager Manager { get { return (ExampleManager)EntityManager.ThreadManager; } }

        public string Login()
        {
            try
            {
                // A failed check surfaces as HttpException; the caller then gets 401 and a null
                // body.
                new ExampleValidator().Validate(Manager.LoginName, Manager.LoginPassword);
            }
            catch (HttpException)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                return null;
            }
            HostEntry host = HostEntryManager.GetHostName();
            // On success the reply is the server's host name, network IP and intranet flag,
            // separated by spaces.
            return string.Format("{0} {1} {2}", host.HostName, host.NetworkIP, host.IsIntranet);
        }

        public Customer GetData(string id)
        {
            // A non-numeric id makes long.Parse throw, which the authorizing invoker turns into a
            // 500.
            return (Customer)EntityProvider.GetEntity(Manager, "Customer", long.Parse(id));
        }

        public long PostData(Customer posted)
        {
            CustomerFactory factory = Manager.CustomerFactory;
            // With no id a new customer is created; with one, the stored customer is loaded, so
            // posting a record with an id updates it.
            Customer customer = posted.CustomerId == null ? factory.CreateEntity(null) : factory.GetEntity(null, posted.CustomerId);
            // The posted values are copied onto that entity before saving.
            factory.Assign(customer, posted, true);
            // .Value requires the saved entity to have an id; a null id throws.
            return factory.SaveEntity(customer).CustomerId.Value;
        }

        /// <summary>
        /// The customers as a Customer[]: Mono's serializer cannot write FindResult's WebEntity[].
        /// </summary>
        public Customer[] Find(string pattern)
        {
            Find find = Manager.FindFactory.GetFindPool("Customer");
            // The pattern replaces the conditions of the pool's first condition, so a pool with no
            // conditions makes the index throw.
            find.Conditions[0].Conditions = pattern;
            // Only the first result set is used.
            FindResult result = Manager.FindFactory.GetFindResult(find).Results.FirstOrDefault();
            // No result or no items gives an empty array; an item that is not a Customer makes
            // Cast throw.
            return result == null || result.Items == null ? new Customer[0] : result.Items.Cast<Customer>().ToArray();
        }

        public QueryResult ExecuteQuery(Query query)
        {
            // A new QueryFactory is made for each request.
            return new QueryFactory(Manager).ExecuteQuery(query);
        }
    }

    public class ExampleAuthorizationManager : EntityServiceAuthorizationManager
    {
        public ExampleAuthorizationManager() : base(typeof(ExampleManager), typeof(ICustomerService))
        {
        }
    }

    public class ExampleValidator : EntityUserNamePasswordValidator
    {
        public ExampleValidator() : base(typeof(ExampleManager), typeof(ICustomerService))
        {
        }
    }

    /// <summary>
    /// The part of the .NET WCF host that Mono's lacks: before each operation it names the
    /// operation in "HttpOperationName" and asks the authorization manager. A refused request
    /// keeps the status the manager set and the operation does not run.
    /// </summary>
    public class AuthorizationBehavior : IEndpointBehavior
    {
        private readonly ServiceAuthorizationManager authorization;

        public AuthorizationBehavior(ServiceAuthorizationManager authorization)
        {
            this.authorization = authorization;
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
                operation.Invoker = new AuthorizingInvoker(operation.Invoker, operation.Name, authorization);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void Validate(ServiceEndpoint endpoint) { }

        private class AuthorizingInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker inner;
            private readonly string name;
            private readonly ServiceAuthorizationManager authorization;

            public AuthorizingInvoker(IOperationInvoker inner, string name, ServiceAuthorizationManager authorization)
            {
                this.inner = inner;
                this.name = name;
                this.authorization = authorization;
            }

            /// <summary>
            /// Only the synchronous path is offered; the Begin/End pair throws.
            /// </summary>
            public bool IsSynchronous { get { return true; } }

            public object[] AllocateInputs() { return inner.AllocateInputs(); }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                // outputs starts empty, so a refused or failed call still hands the dispatcher a
                // valid array.
                outputs = new object[0];
                OperationContext context = OperationContext.Current;
                // The name is set on the request before CheckAccess runs.
                context.RequestContext.RequestMessage.Properties["HttpOperationName"] = name;
                AddRemoteEndpoint(context);
                try
                {
                    authorization.CheckAccess(context);
                    return inner.Invoke(instance, inputs, out outputs);
                }
                catch (AuthenticationException)
                {
                    // AuthenticationException is caught before the general handler, so a refusal
                    // never becomes a 500.
                    return null;
                }
                catch (Exception ex)
                {
                    // Mono's web host ends the process on an exception thrown during dispatch.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    // The inner exception's message is used when there is one. Because a status
                    // description must be a single line, its lines are joined with spaces:
                    // "Bad\r\nvalue" becomes "Bad value".
                    WebOperationContext.Current.OutgoingResponse.StatusDescription = string.Join(" ", (ex.InnerException ?? ex).Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    return null;
                }
            }

            /// <summary>
            /// The .NET host tells the caller's address in RemoteEndpointMessageProperty; Mono's
            /// self-hosted channel does not, so it is read off its HttpListenerContext.
            /// </summary>
            private static void AddRemoteEndpoint(OperationContext context)
            {
                // Nothing is added when the host already gives the address.
                if (context.IncomingMessageProperties.ContainsKey(RemoteEndpointMessageProperty.Name)) return;
                BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
                // Reflection reads a field named "context" from the request context and then that
                // object's Source property. If any step is missing, the result is null and the
                // method returns without adding an address.
                object info = context.RequestContext.GetType().GetField("context", flags)?.GetValue(context.RequestContext);
                HttpListenerContext listener = info?.GetType().GetProperty("Source", flags)?.GetValue(info) as HttpListenerContext;
                if (listener == null) return;
                IPEndPoint remote = listener.Request.RemoteEndPoint;
                context.IncomingMessageProperties.Add(RemoteEndpointMessageProperty.Name, new RemoteEndpointMessageProperty(remote.Address.ToString(), remote.Port));
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { throw new NotSupportedException(); }
        }
    }
}
