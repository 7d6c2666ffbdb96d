// Stand-in for System.Management's query side (ManagementObjectSearcher, ManagementScope,
// ObjectQuery, EnumerationOptions, ManagementException, ManagementStatus): a searcher hands its
// namespace and WQL text to WmiRows, which answers from the stand-in machine file's "wmi" section.
namespace System.Management;

public class ManagementScope
{
    public ManagementScope(string path) => Path = path;

    public string Path { get; }

    /// <summary>The namespaces the service opens exist on every Windows it supports.</summary>
    public void Connect() { }
}

public class ObjectQuery
{
    public ObjectQuery(string queryString) => QueryString = queryString;

    public string QueryString { get; }
}

public class EnumerationOptions
{
    public bool ReturnImmediately { get; set; } = true;

    public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
}

public class ManagementObjectSearcher : IDisposable
{
    public ManagementObjectSearcher(string queryString)
        : this(new ManagementScope(WmiRows.DefaultNamespace), new ObjectQuery(queryString)) { }

    public ManagementObjectSearcher(string scope, string queryString)
        : this(new ManagementScope(scope), new ObjectQuery(queryString)) { }

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        : this(scope, query, new EnumerationOptions()) { }

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
    {
        Scope = scope;
        Query = query;
    }

    public ManagementScope Scope { get; }

    public ObjectQuery Query { get; }

    /// <summary>Runs the query now, against the machine file as it reads at this moment.</summary>
    public ManagementObjectCollection Get() => new(WmiRows.Query(Scope.Path, Query.QueryString));

    public void Dispose() => GC.SuppressFinalize(this);
}

public enum ManagementStatus
{
    NotFound = unchecked((int)0x80041002),
    InvalidClass = unchecked((int)0x80041010),
    InvalidQuery = unchecked((int)0x80041017),
    InvalidMethod = unchecked((int)0x8004102E),
}

public class ManagementException : SystemException
{
    public ManagementException(ManagementStatus errorCode, string message) : base(message) => ErrorCode = errorCode;

    public ManagementStatus ErrorCode { get; }
}
