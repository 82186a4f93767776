/*
 * Turns the server's JSON answers, given as parsed dictionaries, into client objects, and turns
 * repository interface calls into server calls. Each `From` method reads keys one by one and falls
 * back to a default when a key is missing or holds another type, so a thin or partial answer never
 * throws. `StaffLogin.ToJson` builds the request body in the other direction.
 * `RemoteRepository.Create` wraps a `ServerConnection` in a transparent proxy for an interface.
 * Its `Invoke` answers `object` methods itself, then any name found in `localAnswers`, and sends
 * every other call to the server with `target`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Cryptography;
using OBLEBEX.Data;

namespace OBLEBEX.Remote
{
    /// <summary>Client-side copies of the shapes the server's repositories use.</summary>
    internal sealed class ChangeLogLine
    {
        public DateTime ChangedAtUtc { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Action { get; set; }
        public string Area { get; set; }
        public string What { get; set; }
        public int? RecordId { get; set; }
        public string Details { get; set; }

        internal static ChangeLogLine From(Dictionary<string, object> json)
        {
            // A missing key gives null, and a value of the wrong type also gives null through the
            // `as` casts below, so both fall to the `??` defaults.
            Func<string, object> at = delegate(string key) { object v; return json.TryGetValue(key, out v) ? v : null; };
            DateTime when;
            string stamp = at("changedAtUtc") as string;
            object id = at("recordId");
            return new ChangeLogLine
            {
                ChangedAtUtc = stamp != null && DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)
                    ? DateTime.SpecifyKind(when, DateTimeKind.Utc) : DateTime.MinValue,
                UserName = at("userName") as string ?? "",
                DisplayName = at("displayName") as string ?? "",
                Action = at("action") as string ?? "U",
                Area = at("area") as string ?? "",
                What = at("what") as string ?? "",
                RecordId = (int?)RpcJson.ConvertTree(id, typeof(int?)),
                Details = at("details") as string,
            };
        }
    }

    internal sealed class StaffLogin
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public bool IsOwner { get; set; }
        public bool CanDelete { get; set; }
        public List<string> Pages { get; set; }
        public bool IsActive { get; set; }
        public bool MustChangePassword { get; set; }
        public DateTime? LastLoginUtc { get; set; }
        public bool IsLocked { get; set; }

        public StaffLogin Copy()
        {
            // MemberwiseClone would leave both objects sharing one Pages list, so the list is
            // copied to keep edits on the copy away from the original.
            StaffLogin copy = (StaffLogin)MemberwiseClone();
            copy.Pages = Pages == null ? null : new List<string>(Pages);
            return copy;
        }

        internal static StaffLogin From(Dictionary<string, object> json)
        {
            Func<string, object> at = delegate(string key) { object v; return json.TryGetValue(key, out v) ? v : null; };
            // Only string entries reach PageRights.Read. A missing or non-list "pages" passes
            // null.
            List<object> pages = at("pages") as List<object>;
            string stamp = at("lastLoginAtUtc") as string;
            DateTime when;
            return new StaffLogin
            {
                UserName = at("userName") as string ?? "",
                DisplayName = at("displayName") as string ?? "",
                Email = at("email") as string,
                IsOwner = (at("isOwner") as bool?) == true,
                CanDelete = (at("canDelete") as bool?) == true,
                Pages = PageRights.Read(pages == null ? null : pages.OfType<string>()),
                IsActive = (at("isActive") as bool?) == true,
                MustChangePassword = (at("mustChangePassword") as bool?) == true,
                LastLoginUtc = stamp != null && DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)
                    ? DateTime.SpecifyKind(when, DateTimeKind.Utc) : (DateTime?)null,
                IsLocked = (at("isLocked") as bool?) == true,
            };
        }

        /// <summary>A new-login request body. password is null for an existing login.</summary>
        internal string ToJson(string password, bool mustChangePassword)
        {
            // Writes JSON literals, so the flags go out unquoted.
            Func<bool, string> flag = delegate(bool v) { return v ? "true" : "false"; };
            List<string> rights = PageRights.ToSave(Pages);
            // A blank email is sent as JSON null, and any other email is trimmed. Null rights give
            // "pages":null, while an empty list gives []. The password key is left out entirely
            // for an existing login. mustChangePassword comes from the argument, not from the
            // property.
            return "{\"userName\":" + ServerConnection.Text(UserName)
                + ",\"displayName\":" + ServerConnection.Text(DisplayName)
                + ",\"email\":" + (string.IsNullOrWhiteSpace(Email) ? "null" : ServerConnection.Text(Email.Trim()))
                + ",\"isOwner\":" + flag(IsOwner)
                + ",\"canDelete\":" + flag(CanDelete)
                + ",\"pages\":" + (rights == null ? "null"
                    : "[" + string.Join(",", rights.Select(ServerConnection.Text)) + "]")
                + ",\"isActive\":" + flag(IsActive)
                + (password == null ? "" : ",\"password\":" + ServerConnection.Text(password))
                + ",\"mustChangePassword\":" + flag(mustChangePassword) + "}";
        }
    }

    internal sealed class LoggedInUser
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public bool IsOwner { get; set; }
        public bool IsSuperAdmin { get; set; }
        /// <summary>A super-administrator who is not the owner.</summary>
        public bool IsAdminOnly { get { return IsSuperAdmin && !IsOwner; } }
        public bool CanDelete { get; set; }
        public List<string> Pages { get; set; }
        public bool MustChangePassword { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }

        internal static LoggedInUser From(Dictionary<string, object> json, string userName, string companyCode)
        {
            // `company` may still be null below. Pick returns null for a null dictionary, so the
            // company fields fall back to `companyCode`, and the name does too.
            json = json ?? new Dictionary<string, object>();
            Dictionary<string, object> company = Pick(json, "company") as Dictionary<string, object>;
            List<object> pages = Pick(json, "pages") as List<object>;
            return new LoggedInUser
            {
                UserName = Pick(json, "userName") as string ?? userName,
                DisplayName = Pick(json, "displayName") as string ?? userName,
                IsOwner = (Pick(json, "isOwner") as bool?) == true,
                IsSuperAdmin = (Pick(json, "isSuperAdmin") as bool?) == true,
                CanDelete = (Pick(json, "canDelete") as bool?) == true,
                Pages = PageRights.Read(pages == null ? null : pages.OfType<string>()),
                MustChangePassword = (Pick(json, "mustChangePassword") as bool?) == true,
                CompanyCode = Pick(company, "companyCode") as string ?? companyCode,
                CompanyName = Pick(company, "name") as string ?? companyCode,
            };
        }

        private static object Pick(Dictionary<string, object> json, string key)
        {
            object value;
            return json != null && json.TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>Thrown when the central database refuses a call. The message is ready to show.</summary>
    [Serializable]
    internal sealed class RemoteDataException : Exception
    {
        public RemoteDataException(string message) : base(message) { }
        public RemoteDataException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The server turned this login away while the shop was running: it was signed out, or its computer
    /// stopped being allowed to sign in.</summary>
    [Serializable]
    internal sealed class LoginEndedException : Exception
    {
        public LoginEndedException() { }
    }

    /// <summary>
    /// Stands in for a repository class: every call on the interface is serialised into a message, sent to the
    /// Central Server and the answer turned back into what the method should return.
    /// </summary>
    internal sealed class RemoteRepository : RealProxy
    {
        private readonly ServerConnection server;
        private readonly string target;
        /// <summary>
        /// Keyed by method name only, so every overload of a name gets the same stored answer,
        /// whatever the arguments.
        /// </summary>
        private readonly Dictionary<string, object> localAnswers;

        private RemoteRepository(Type interfaceType, ServerConnection server, string target,
            Dictionary<string, object> localAnswers) : base(interfaceType)
        {
            this.server = server;
            this.target = target;
            // A null argument becomes an empty map, so Invoke can call TryGetValue without
            // checking.
            this.localAnswers = localAnswers ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Builds the transparent proxy. <paramref name="localAnswers"/> short-circuits methods the client can
        /// answer itself. <paramref name="target"/> is sent to the Central Server with every call.
        /// </summary>
        public static T Create<T>(ServerConnection server, string target,
            Dictionary<string, object> localAnswers = null) where T : class
        {
            // RealProxy needs the interface type to stand in for, so a class type is refused
            // before anything is built. `target` is not checked and may be null.
            if (!typeof(T).IsInterface) { throw new ArgumentException(typeof(T).Name + " is not an interface."); }
            if (server == null) { throw new ArgumentNullException("server"); }
            return (T)new RemoteRepository(typeof(T), server, target, localAnswers).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            System.Reflection.MethodInfo method = (System.Reflection.MethodInfo)call.MethodBase;
            try
            {
                // ToString, Equals, GetHashCode and GetType never reach the server.
                if (method.DeclaringType == typeof(object)) { return Reply(ObjectMethod(method, call.Args), call); }

                object answer;
                // A local answer is returned as is, with no out arguments filled in.
                if (localAnswers.TryGetValue(method.Name, out answer)) { return Reply(answer, call); }

                // The call may come back with its out/ref parameters filled in, so keep a copy of the array.
                object[] args = (object[])call.Args.Clone();
                // server.Call may write out/ref values into `args`. ReturnMessage then hands the
                // whole array back as the out arguments.
                object result = server.Call(target, method, args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception ex)
            {
                // A ReturnMessage carrying an exception makes the transparent proxy throw it at
                // the caller of the interface method, so server errors surface there unchanged.
                return new ReturnMessage(ex, call);
            }
        }

        private static IMessage Reply(object value, IMethodCallMessage call)
        {
            return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
        }

        private object ObjectMethod(System.Reflection.MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                case "ToString": return "Server: " + target;
                // An identity hash matches Equals below, which compares proxies by reference.
                case "GetHashCode": return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
                // Two proxies are equal only when they share this RealProxy. A plain object that
                // is not a proxy maps to null and is never equal.
                case "Equals": return args.Length == 1 && args[0] != null && ReferenceEquals(RemotingServicesProxy(args[0]), this);
                case "GetType": return GetProxiedType();
                default: throw new NotSupportedException(method.Name);
            }
        }

        private static RealProxy RemotingServicesProxy(object o)
        {
            return System.Runtime.Remoting.RemotingServices.IsTransparentProxy(o)
                ? System.Runtime.Remoting.RemotingServices.GetRealProxy(o) : null;
        }
    }
}
