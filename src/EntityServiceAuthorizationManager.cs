/*
 * Authorizes each WCF web request: CheckAccessCore creates a per-request EntityManager, stores it
 * in the message properties under "EntityManager" and fills in the locale, login name, password
 * and access token from base64 UTF-8 headers. A ResourceReleaser disposes that manager when the
 * operation completes. The operation's AccessLevel, read from attributes on the registered
 * interfaces, then selects either a silent login or full authentication, and failures yield HTTP
 * 401.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalvalin.Frame;
using System.ServiceModel;
using Zalvalin.Basics;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Net;
using System.ServiceModel.Channels;
using System.Security.Principal;
using System.ServiceModel.Activation;
using System.IdentityModel.Claims;
using System.Threading;

namespace Zalvalin.Frame
{
  /// <summary>
  /// Subclasses supply the EntityManager type, which needs a public parameterless constructor for
  /// Activator.CreateInstance.
  /// </summary>
  public abstract class EntityServiceAuthorizationManager : ServiceAuthorizationManager
  {
    Type EntityManagerType = null;
    Type ServiceInterfaceType = null;
    /// <summary>
    /// Every interface listed here is searched for AccessLevelAttribute; the constructor seeds it
    /// with the given contract.
    /// </summary>
    public List<Type> ServiceInterfaceTypes = new List<Type>();

    public EntityServiceAuthorizationManager(Type entityManagerType, Type serviceInterfaceType)
    {
      this.EntityManagerType = entityManagerType;
      this.ServiceInterfaceType = serviceInterfaceType;
      ServiceInterfaceTypes.Add(ServiceInterfaceType);
    }

    protected override bool CheckAccessCore(OperationContext operationContext)
    {
      WebServiceConfig.IsWebServiceActive = true;
      // Without a request context there are no HTTP headers to inspect, so access is granted.
      if (operationContext.RequestContext == null)
        return true;

      // The cast expects an HTTP transport; OPTIONS preflight is answered before any manager is
      // created.
      HttpRequestMessageProperty reqProps = (HttpRequestMessageProperty)operationContext.RequestContext.RequestMessage.Properties[HttpRequestMessageProperty.Name];

      // OPTIONS requests pass without authentication
      if (reqProps.Method == "OPTIONS")
        return true;

      EntityManager manager = (EntityManager)Activator.CreateInstance(EntityManagerType);

      manager.EntityCacheEnabled = true;

      Uri via = null;
      if (operationContext.RequestContext.RequestMessage.Properties.ContainsKey("UriTemplateMatchResults"))
      {
        UriTemplateMatch match = ((UriTemplateMatch)operationContext.RequestContext.RequestMessage.Properties["UriTemplateMatchResults"]);
        via = match.BaseUri;
      }
      else
      {
        via = operationContext.RequestContext.RequestMessage.Properties.Via;
      }

      manager.WebInfo = new WebInfo(via);
      operationContext.RequestContext.RequestMessage.Properties.Add("EntityManager", manager);
      // Must follow the manager's creation: the releaser registers it for this thread and disposes
      // it when the operation completes.
      var releaser = new ResourceReleaser(manager, operationContext);

      var lc = reqProps.Headers["languagelocale"];
      if (null != lc)
      {
        // Convert.FromBase64String throws FormatException on malformed input; that exception is
        // not caught here, so it escapes this check.
        lc = Encoding.UTF8.GetString(Convert.FromBase64String(lc));
      }
      manager.Locale = lc;

      // EntityManager.Manager is the manager that the ResourceReleaser above registered for this
      // thread, so the locale stays with this request; the shared manager is created only when
      // no manager is registered.
      if (EntityManager.Manager == null)
        EntityManager.SetManager((EntityManager)Activator.CreateInstance(EntityManagerType));

      // Shared service classes need a per request sessions
      EntityManager.Manager.Locale = lc;

      // loginname and password are passed base64-encoded in the request headers
      manager.LoginName = reqProps.Headers["username"];
      if (null != manager.LoginName)
      {
        manager.LoginName = Encoding.UTF8.GetString(Convert.FromBase64String(manager.LoginName));
      }
      manager.LoginPassword = reqProps.Headers["password"];
      if (null != manager.LoginPassword)
      {
        manager.LoginPassword = Encoding.UTF8.GetString(Convert.FromBase64String(manager.LoginPassword));
      }
      // An absent password header becomes an empty string, while an absent login name stays null.
      if (null == manager.LoginPassword)
        manager.LoginPassword = "";

      manager.AccessToken = reqProps.Headers["AccessToken"];
      if (null != manager.AccessToken)
      {
        manager.AccessToken = Encoding.UTF8.GetString(Convert.FromBase64String(manager.AccessToken));
      }

      // Each request of a web service is in a distinct thread (so far)


      if (!operationContext.RequestContext.RequestMessage.Properties.ContainsKey("HttpOperationName"))
        return true;

      manager.OperationName = (string)operationContext.RequestContext.RequestMessage.Properties["HttpOperationName"];

      AccessLevel requiredLevel = GetAccessLevel(manager.OperationName, ServiceInterfaceType);
      try
      {
        // NoAuth operations skip credential checks: the manager logs in silently and access is
        // granted.
        if (AccessLevel.NoAuth == requiredLevel)
        {
          manager.SilentLogin(requiredLevel);
          return true;
        }

        bool noAuth = requiredLevel == AccessLevel.NoAuth;

        bool result = manager.AuthenticateUser(requiredLevel);

        // Keine Rechte vorhanden. Zugriff verweigert.
        if (noAuth && !result)
        {
          return result;
        }

        if (!result)
        {
          // Thrown so the catch can set the 401 status on the outgoing response before rethrowing.
          throw new AuthenticationException("Authentication Failure");
        }      
      }
      catch (AuthenticationException authEx)
      {
        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
        throw authEx;
      }
      return true;
    }

    /// <summary>
    /// Looks up the required level for an operation by searching all types in ServiceInterfaceTypes
    /// for AccessLevelAttribute via AccessLevelProvider.
    /// </summary>
    internal AccessLevel GetAccessLevel(string operation, Type serviceInterfaceType)
    {
      return AccessLevelProvider.GetAccessLevel(operation, ServiceInterfaceTypes.ToArray(), typeof(AccessLevelAttribute));
    }
  }

  /// <summary>
  /// Ties one request's EntityManager to the operation: registered on construction, unregistered
  /// and disposed on OperationCompleted.
  /// </summary>
  public class ResourceReleaser
  {
    protected EntityManager Manager;
    protected int ThreadId;

    public ResourceReleaser(EntityManager manager, OperationContext context)
    {
      Manager = manager;

      context.OperationCompleted += new EventHandler(operationContext_OperationCompleted);

      // The dispatch thread's id is captured because the completion handler removes the
      // registration by this id.
      ThreadId = Thread.CurrentThread.ManagedThreadId;
      // ermöglicht dem MetaMover im Modus !PlatformClientConnectionControlled den Zugriff auf Ressourcen des Runtime-Objektes (Alternativ manuell bei den Clients).
      EntityManagerList.Add(Manager);
    }

    void operationContext_OperationCompleted(object sender, EventArgs e)
    {
      try
      {
        if (ThreadId != 0)
        {
          EntityManagerList.Remove2(ThreadId);
        }
        if (Manager != null)
        {
          Manager.Dispose();
          Manager = null;
        }
      }
      catch (Exception ex)
      {
        // Errors during cleanup are reported, not rethrown, since the operation has already
        // completed.
        Report.Instanz.Write(@"operationContext_OperationCompleted", ex, ReportLevel.Urgent);
      }
    }
  }

  public class WebInfo
  {
    public string Host;
    public string RootPath;
    public string Protocol;

    #region Constructor
    /// <summary>
    /// Host, RootPath (the URI path without query) and Protocol (the scheme) come straight from the
    /// URI.
    /// </summary>
    public WebInfo(Uri uri)
    {
      Host = uri.Host;
      RootPath = uri.AbsolutePath; 
      Protocol = uri.Scheme;
    }
    #endregion
  }
}
