/*
 * Defines the reply and request messages for memory SPD, fan snapshot and system specs lookups.
 * Requests hold only a Type tag and an Id. Success replies add a typed payload, and error replies
 * add a Code and a Message. Each ok and err record has a static For factory that fixes its Type
 * tag, so callers supply only the Id and the content. Deconstruct methods let callers take each
 * record apart by position, in the same order as its constructor.
 */
using Lanverel.SensorService.Lhm;
namespace Lanverel.SensorService
{
    /// <summary>
    /// The success reply for a memory SPD lookup. The constructor accepts any Type string, so only
    /// For guarantees the "memorySpd.ok" tag.
    /// </summary>
    internal sealed record MemorySpdOk
    {
        public MemorySpdOk(string Type, string Id, MemorySpdResult Payload)
        {
            this.Type = Type;
            this.Id = Id;
            this.Payload = Payload;
        }
        public string Type { get; init; }
        public string Id { get; init; }
        public MemorySpdResult Payload { get; init; }
        /// <summary>
        /// The tag is fixed here. Type still has an init accessor, so a with-expression can replace
        /// it on a copy.
        /// </summary>
        public static MemorySpdOk For(string id, MemorySpdResult payload)
        {
            return new MemorySpdOk("memorySpd.ok", id, payload);
        }
        /// <summary>
        /// The order matches the constructor: `var (type, id, payload) = MemorySpdOk.For("a", r);`
        /// gives "memorySpd.ok", "a" and r.
        /// </summary>
        public void Deconstruct(out string Type, out string Id, out MemorySpdResult Payload)
        {
            Type = this.Type;
            Id = this.Id;
            Payload = this.Payload;
        }
    }
    /// <summary>
    /// The failure reply for a memory SPD lookup. Code and Message are stored exactly as given,
    /// with no check for null or empty values.
    /// </summary>
    internal sealed record MemorySpdErr
    {
        public MemorySpdErr(string Type, string Id, string Code, string Message)
        {
            this.Type = Type;
            this.Id = Id;
            this.Code = Code;
            this.Message = Message;
        }
        public string Type { get; init; }
        public string Id { get; init; }
        public string Code { get; init; }
        public string Message { get; init; }
        /// <summary>
        /// For example, For("a", c, m) gives Type "memorySpd.err" with Id "a", Code c and Message
        /// m.
        /// </summary>
        public static MemorySpdErr For(string id, string code, string message)
        {
            return new MemorySpdErr("memorySpd.err", id, code, message);
        }
        public void Deconstruct(out string Type, out string Id, out string Code, out string Message)
        {
            Type = this.Type;
            Id = this.Id;
            Code = this.Code;
            Message = this.Message;
        }
    }
    /// <summary>
    /// There is no For factory here, so the Type tag comes from whoever constructs the request, and
    /// nothing in this record checks it.
    /// </summary>
    internal sealed record FanSnapshotRequest
    {
        public FanSnapshotRequest(string Type, string Id)
        {
            this.Type = Type;
            this.Id = Id;
        }
        public string Type { get; init; }
        public string Id { get; init; }
        public void Deconstruct(out string Type, out string Id)
        {
            Type = this.Type;
            Id = this.Id;
        }
    }
    internal sealed record FanSnapshotOk
    {
        public FanSnapshotOk(string Type, string Id, FanSnapshotResult Payload)
        {
            this.Type = Type;
            this.Id = Id;
            this.Payload = Payload;
        }
        public string Type { get; init; }
        public string Id { get; init; }
        public FanSnapshotResult Payload { get; init; }
        /// <summary>
        /// This sets the "fanSnapshot.ok" tag. Pairing it with the request's Id is left to the
        /// caller.
        /// </summary>
        public static FanSnapshotOk For(string id, FanSnapshotResult payload)
        {
            return new FanSnapshotOk("fanSnapshot.ok", id, payload);
        }
        public void Deconstruct(out string Type, out string Id, out FanSnapshotResult Payload)
        {
            Type = this.Type;
            Id = this.Id;
            Payload = this.Payload;
        }
    }
    /// <summary>
    /// The failure reply for a fan snapshot. Its shape matches MemorySpdErr; only the tag that For
    /// sets is different.
    /// </summary>
    internal sealed record FanSnapshotErr
    {
        public FanSnapshotErr(string Type, string Id, string Code, string Message)
        {
            this.Type = Type;
            this.Id = Id;
            this.Code = Code;
            this.Message = Message;
        }
        public string Type { get; init; }
        public string Id { get; init; }
        public string Code { get; init; }
        public string Message { get; init; }
        /// <summary>
        /// This sets Type to "fanSnapshot.err" and copies the other three arguments unchanged.
        /// </summary>
        public static FanSnapshotErr For(string id, string code, string message)
        {
            return new FanSnapshotErr("fanSnapshot.err", id, code, message);
        }
        public void Deconstruct(out string Type, out string Id, out string Code, out string Message)
        {
            Type = this.Type;
            Id = this.Id;
            Code = this.Code;
            Message = this.Message;
        }
    }
    /// <summary>
    /// Like FanSnapshotRequest, this has no factory, so the Type tag is whatever the constructor
    /// receives.
    /// </summary>
    internal sealed record SystemSpecsRequest
    {
        public SystemSpecsRequest(string Type, string Id)
        {
            this.Type = Type;
            this.Id = Id;
        }
        public string Type { get; init; }
        public string Id { get; init; }
        public void Deconstruct(out string Type, out string Id)
        {
            Type = this.Type;
            Id = this.Id;
        }
    }
    /// <summary>
    /// The success reply for system specs. Its payload type is SystemInfoResult, so callers build
    /// it from that result type.
    /// </summary>
    internal sealed record SystemSpecsOk
    {
        public SystemSpecsOk(string Type, string Id, SystemInfoResult Payload)
        {
            this.Type = Type;
            this.Id = Id;
            this.Payload = Payload;
        }
        public string Type { get; init; }
        public string Id { get; init; }
        public SystemInfoResult Payload { get; init; }
        /// <summary>
        /// This sets the "systemSpecs.ok" tag and stores the payload reference as given.
        /// </summary>
        public static SystemSpecsOk For(string id, SystemInfoResult payload)
        {
            return new SystemSpecsOk("systemSpecs.ok", id, payload);
        }
        public void Deconstruct(out string Type, out string Id, out SystemInfoResult Payload)
        {
            Type = this.Type;
            Id = this.Id;
            Payload = this.Payload;
        }
    }
    /// <summary>
    /// The failure reply for system specs. Two values with the same four fields compare equal,
    /// because it is a record.
    /// </summary>
    internal sealed record SystemSpecsErr
    {
        public SystemSpecsErr(string Type, string Id, string Code, string Message)
        {
            this.Type = Type;
            this.Id = Id;
            this.Code = Code;
            this.Message = Message;
        }
        public string Type { get; init; }
        public string Id { get; init; }
        public string Code { get; init; }
        public string Message { get; init; }
        /// <summary>
        /// This sets Type to "systemSpecs.err"; Code and Message are copied without validation.
        /// </summary>
        public static SystemSpecsErr For(string id, string code, string message)
        {
            return new SystemSpecsErr("systemSpecs.err", id, code, message);
        }
        public void Deconstruct(out string Type, out string Id, out string Code, out string Message)
        {
            Type = this.Type;
            Id = this.Id;
            Code = this.Code;
            Message = this.Message;
        }
    }
}
