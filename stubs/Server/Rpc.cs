/*
 * Stand-in for the central server (not the real one): the repository calls. Each
 * /api/rpc/{target}/{method} runs on the program's own class for that target, over the database
 * and the files folder of the caller's company, with the arguments and the answer going through
 * the program's RpcJson. A change it makes gets a line in the company's change log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using OBLEBEX.Data;

namespace ObleBexServer
{
    internal sealed partial class Api
    {
        /// <summary>The methods that only read; every other call changes something.</summary>
        private static readonly HashSet<string> Reads = new HashSet<string>
        {
            "Totals", "CarOfDriver", "LastPartyOfDriver", "EntriesUsing", "Read", "Exists", "TablesExist", "List", "Expired",
            "LatestWeekly", "DueNotEmailed", "PlanDueDayChange", "Available", "LastAsked", "CountDue",
            "ForLease", "ForDriverAndCar", "RunningLeases", "CarLeaseStatuses", "HasIdleReasons", "CountLinked", "Run",
            "CarsByPaymentDay", "DriversAndCurrentCars", "CarLeasedBy", "DriverLeasing", "LeaseFor"
        };

        /// <summary>The change log's area of each target.</summary>
        private static readonly Dictionary<string, string> Areas = new Dictionary<string, string>
        {
            { "Accounts", "Account entry" }, { "Categories", "Category" }, { "Company", "Company details" }, { "Files", "Kept file" },
            { "Invoices", "Invoice" }, { "LeaseArchive", "Archived lease" }, { "LeaseInsurance", "Insurance certificate" },
            { "Leases", "Lease" }, { "Parties", "Party" }, { "Repairs", "Repair" }, { "Tickets", "Ticket" }, { "Tolls", "Toll" },
            { "Accidents", "Accident" }, { "Table.Cars", "Car" }, { "Table.Drivers", "Driver" }, { "Table.Company", "Company details" }
        };

        /// <summary>
        /// The program's own class for a target: for most, the repository DataStore gives under that
        /// name, over the company's database.
        /// </summary>
        private object Target(string target, CompanyRecord company)
        {
            string cs = ConnectionString(company);
            switch (target)
            {
                // The company's files folder; DataStore's Files would be this machine's own folders.
                case "Files": return FolderFileStore.ForCompanyFolder(store.FilesFolder(company.Code));
                // DataStore has no MasterReport repository, only the method that calls this one.
                case "MasterReport": return new MasterReportRunner(cs);
            }
            PropertyInfo repository = typeof(DataStore).GetProperty(target);
            if (repository != null && repository.PropertyType.IsInterface && repository.PropertyType.Namespace == "OBLEBEX.Data")
                return repository.GetValue(new DataStore(cs));
            TableDefinition table = target.StartsWith("Table.")
                ? new[] { Tables.Cars, Tables.Drivers, Tables.Company }.FirstOrDefault(t =>
                    string.Equals(t.TableName, "dbo." + target.Substring("Table.".Length), StringComparison.OrdinalIgnoreCase))
                : null;
            if (table == null) throw new Refusal(404, "There is no " + target + " on the server.");
            return new TableRepository(cs, table);
        }

        private string Rpc(Session session, string target, string methodName, string text)
        {
            if (session.Company.IsAdministration) throw new Refusal(403, "The ObleBex administrator has no company data.");
            if (session.User.MustChangePassword) throw new Refusal(403, "Please choose your own password first.");
            object repository = Target(target, session.Company);
            MethodInfo method = repository.GetType().GetInterfaces().Where(i => i.Namespace == "OBLEBEX.Data")
                .SelectMany(i => i.GetMethods()).FirstOrDefault(m => m.Name == methodName);
            if (method == null) throw new Refusal(404, target + " has no " + methodName + ".");
            bool changes = !methodName.StartsWith("Get") && !methodName.StartsWith("get_") && !Reads.Contains(methodName);
            string action = Regex.IsMatch(methodName, "^(Add|Create)") ? "I" : Regex.IsMatch(methodName, "^(Delete|Remove)") ? "D" : "U";
            if (action == "D" && target != "Files" && !(session.User.CanDelete || session.User.IsOwner))
                return Failure("Rights", "This login may not delete.");

            ParameterInfo[] parameters = method.GetParameters();
            List<object> sent = RpcJson.Parse(text) as List<object> ?? new List<object>();
            object[] args = new object[parameters.Length];
            object result;
            try
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    if (parameters[i].IsOut) args[i] = null;
                    else args[i] = RpcJson.ConvertTree(i < sent.Count ? sent[i] : null, type.IsByRef ? type.GetElementType() : type);
                }
                try { result = method.Invoke(repository, args); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            }
            catch (Exception ex)
            {
                return Failure(Kind(ex), ex.Message);
            }

            if (changes && !(result is int && (int)result == 0 && action == "I") && !(result is bool && !(bool)result))
                Log(session, target, methodName, action, parameters, args, result);

            var answer = new StringBuilder("{\"ok\":true");
            if (method.ReturnType != typeof(void)) answer.Append(",\"result\":").Append(RpcJson.Serialize(result, method.ReturnType));
            answer.Append(",\"out\":[").Append(string.Join(",", parameters.Select((p, i) => new { p, i })
                .Where(x => x.p.ParameterType.IsByRef)
                .Select(x => RpcJson.Serialize(args[x.i], x.p.ParameterType.GetElementType())))).Append("]}");
            return answer.ToString();
        }

        private static string Failure(string kind, string message)
        {
            return Json(new Dictionary<string, object> { { "ok", false }, { "kind", kind }, { "message", message } });
        }

        /// <summary>The kinds ServerConnection turns back into the same exceptions.</summary>
        private static string Kind(Exception ex)
        {
            if (ex is DuplicateNameException) return "DuplicateName";
            if (ex is ArgumentException) return "Argument";
            if (ex is InvalidOperationException) return "InvalidOperation";
            if (ex is FormatException) return "Format";
            if (ex is KeyNotFoundException) return "KeyNotFound";
            if (ex is SqlException) return "Sql";
            return ex.GetType().Name;
        }

        private void Log(Session session, string target, string method, string action, ParameterInfo[] parameters, object[] args, object result)
        {
            string area;
            if (!Areas.TryGetValue(target, out area)) area = target;
            if (target == "Leases" && (method == "SetCarActive" || method == "SetIdleReason")) area = "Car";
            int? id = null;
            for (int i = 0; i < parameters.Length && id == null; i++)
                if (args[i] is int && parameters[i].Name.EndsWith("id", StringComparison.OrdinalIgnoreCase)) id = (int)args[i];
            if (id == null && result is int && action == "I" && target != "Files") id = (int)result;
            if (id == null)
                id = args.Where(a => a != null && !(a is string) && a.GetType().IsClass)
                    .SelectMany(a => a.GetType().GetProperties().Where(p => p.PropertyType == typeof(int) && p.Name.EndsWith("Id"))
                    .Take(1).Select(p => (int)p.GetValue(a))).Where(v => v > 0).Select(v => (int?)v).FirstOrDefault();
            string verb = action == "I" ? "added" : action == "D" ? "deleted" : "changed";
            string words = Regex.Replace(method, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
            string what = area + " " + verb + (method == "Add" || method == "Update" || method == "Delete" ? "" : " (" + words + ")");
            if (target == "Files" && args.Length > 1) what = area + " " + verb + ": " + args[0] + "/" + args[1];
            string details = string.Join(", ", parameters.Select((p, i) => p.Name + " = " + Shown(args[i])));
            store.Log(session.Company.Code, session.User, action, area, what, id, details.Length > 2000 ? details.Substring(0, 2000) + "…" : details);
        }

        /// <summary>An argument as the change log's details show it.</summary>
        private static string Shown(object value)
        {
            if (value == null) return "(none)";
            if (value is byte[]) return ((byte[])value).Length.ToString(CultureInfo.InvariantCulture) + " bytes";
            if (value is string) return "\"" + value + "\"";
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            if (value is IDictionary)
            {
                var entries = new List<string>();
                foreach (DictionaryEntry e in (IDictionary)value) entries.Add(e.Key + ": " + Shown(e.Value));
                return "{" + string.Join(", ", entries) + "}";
            }
            string json = RpcJson.Serialize(value, value.GetType());
            return json.Length > 500 ? json.Substring(0, 500) + "…" : json;
        }
    }
}
