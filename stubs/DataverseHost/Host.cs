// A stand-in for Dataverse, the host that loads the plug-ins. It hands them an execution context,
// tracing to stderr and an organization service that holds the tables in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using BpfStudio.Plugins.Licensing;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace BpfStudio.Plugins.DataverseHost
{
    /// <summary>The service provider a plug-in's Execute receives.</summary>
    public sealed class HostServices : IServiceProvider, ITracingService, IOrganizationServiceFactory
    {
        private readonly IPluginExecutionContext _context;
        private readonly IOrganizationService _service;

        public HostServices(IPluginExecutionContext context, IOrganizationService service)
        {
            _context = context;
            _service = service;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) { return _context; }
            if (serviceType == typeof(ITracingService) || serviceType == typeof(IOrganizationServiceFactory)) { return this; }
            return null;
        }

        public void Trace(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }

        /// <summary>Every user, and the system user, sees the same in-memory tables.</summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return _service;
        }
    }

    /// <summary>The context of one message. Members that no plug-in reads throw.</summary>
    public sealed class PluginContext : IPluginExecutionContext
    {
        public static readonly Guid FixedUserId = new Guid("3c1b5e0a-7d2f-4e8b-9a61-0f4d2c7b8e15");

        public PluginContext(string messageName, string primaryEntityName, Guid organizationId)
        {
            MessageName = messageName;
            PrimaryEntityName = primaryEntityName;
            OrganizationId = organizationId;
        }

        public string MessageName { get; private set; }
        public string PrimaryEntityName { get; private set; }
        public Guid OrganizationId { get; private set; }
        public Guid UserId { get { return FixedUserId; } }
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();

        public int Stage { get { throw new NotSupportedException(); } }
        public IPluginExecutionContext ParentContext { get { throw new NotSupportedException(); } }
        public int Mode { get { throw new NotSupportedException(); } }
        public int IsolationMode { get { throw new NotSupportedException(); } }
        public int Depth { get { throw new NotSupportedException(); } }
        public Guid? RequestId { get { throw new NotSupportedException(); } }
        public string SecondaryEntityName { get { throw new NotSupportedException(); } }
        public ParameterCollection SharedVariables { get { throw new NotSupportedException(); } }
        public Guid InitiatingUserId { get { throw new NotSupportedException(); } }
        public Guid BusinessUnitId { get { throw new NotSupportedException(); } }
        public string OrganizationName { get { throw new NotSupportedException(); } }
        public Guid PrimaryEntityId { get { throw new NotSupportedException(); } }
        public EntityImageCollection PreEntityImages { get { throw new NotSupportedException(); } }
        public EntityImageCollection PostEntityImages { get { throw new NotSupportedException(); } }
        public EntityReference OwningExtension { get { throw new NotSupportedException(); } }
        public Guid CorrelationId { get { throw new NotSupportedException(); } }
        public bool IsExecutingOffline { get { throw new NotSupportedException(); } }
        public bool IsOfflinePlayback { get { throw new NotSupportedException(); } }
        public bool IsInTransaction { get { throw new NotSupportedException(); } }
        public Guid OperationId { get { throw new NotSupportedException(); } }
        public DateTime OperationCreatedOn { get { throw new NotSupportedException(); } }
    }

    /// <summary>
    /// Holds the tables in memory and answers the calls the plug-ins make. AI Builder's Predict is
    /// not served by any package, so it is refused; other members throw NotSupportedException.
    /// </summary>
    public sealed class InMemoryOrganizationService : IOrganizationService
    {
        /// <summary>The rows of every table; each Entity's LogicalName names its table.</summary>
        public List<Entity> Rows { get; } = new List<Entity>();

        /// <summary>Stores an active license row for the key, modified after every row before it.</summary>
        public void AddLicense(string key)
        {
            Entity row = new Entity(LicenseCheck.Table, Guid.NewGuid());
            row[LicenseCheck.KeyColumn] = key;
            row["statecode"] = 0;
            row["modifiedon"] = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(Rows.Count);
            Rows.Add(row);
        }

        /// <summary>
        /// The rows of the query's table that meet every Equal condition, sorted by its orders, at
        /// most TopCount of them, with the ColumnSet's columns.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression q = query as QueryExpression;
            if (q == null) { throw new NotSupportedException("Only QueryExpression is supported here."); }

            // Only the top-level Conditions are tested, always combined with AND.
            // Criteria.FilterOperator, nested Filters and LinkEntities are ignored here, whereas
            // Dataverse applies them.
            IEnumerable<Entity> rows = Rows.Where(r => r.LogicalName == q.EntityName && q.Criteria.Conditions.All(c => Meets(r, c)));
            IOrderedEnumerable<Entity> sorted = null;
            foreach (OrderExpression order in q.Orders)
            {
                Func<Entity, object> by = r => r.Contains(order.AttributeName) ? r[order.AttributeName] : null;
                bool up = order.OrderType == OrderType.Ascending;
                sorted = sorted == null
                    ? (up ? rows.OrderBy(by) : rows.OrderByDescending(by))
                    : (up ? sorted.ThenBy(by) : sorted.ThenByDescending(by));
            }
            rows = sorted ?? rows;
            if (q.TopCount.HasValue) { rows = rows.Take(q.TopCount.Value); }

            List<Entity> found = new List<Entity>();
            foreach (Entity row in rows)
            {
                Entity copy = new Entity(row.LogicalName, row.Id);
                foreach (KeyValuePair<string, object> column in row.Attributes)
                {
                    if (q.ColumnSet.AllColumns || q.ColumnSet.Columns.Contains(column.Key)) { copy[column.Key] = column.Value; }
                }
                found.Add(copy);
            }
            return new EntityCollection(found) { EntityName = q.EntityName };
        }

        private static bool Meets(Entity row, ConditionExpression condition)
        {
            if (condition.Operator != ConditionOperator.Equal) { throw new NotSupportedException("Only Equal conditions are supported here."); }
            // object.Equals compares strings case-sensitively, whereas Dataverse's Equal matches
            // text without regard to case. Only Values[0] is read.
            return Equals(row.Contains(condition.AttributeName) ? row[condition.AttributeName] : null, condition.Values[0]);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request.RequestName == "Predict")
            {
                throw new InvalidOperationException("AI Builder is not available here: this host is a stand-in for Dataverse.");
            }
            throw new NotSupportedException(request.RequestName + " is not supported here.");
        }

        public Guid Create(Entity entity) { throw new NotSupportedException(); }
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }
        public void Update(Entity entity) { throw new NotSupportedException(); }
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}
