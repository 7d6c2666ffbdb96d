using System.Text.Json.Nodes;

namespace Lanverel.SensorService.Alerts;

/// <summary>
/// Every detail an alert render needs, carried as JSON. Details are never flattened into a
/// rendered string: the value, the unit, the direction and the threshold are kept apart.
///
/// The kinds, with the fields each carries:
///
/// <code>
/// band-met        {k,value,unit,band}
/// value-met       {k,value,unit,direction,threshold}
/// fan-met         {k,label,driven,lastRpm,lastTurningAt}
/// fan-still       {k,label}
/// lost-met        {k,label,lastValue,unit,lastOkAt}
/// lost-still      {k,label}
/// nvme-met        {k,name,value,limit}
/// fired           {k,reading,heldMs}
/// smart-change    {k,model,what,from,to}; from/to are nullable.
/// smart-changes   {k,changes:[smart-change...]}
/// hardware-errors {k,count,fatal,corrected,latestAt}
/// band-clear      {k,band,value,unit}
/// value-clear     {k,direction,clearThreshold,value,unit}
/// fan-gone        {k}
/// fan-turning     {k,rpm}
/// lost-unlisted   {k}
/// lost-withheld   {k,reason}
/// lost-arriving   {k,value,unit}
/// nvme-clear      {k,limit,value}
/// cleared         {k,words,afterMs}
/// waiting         {k,why,reason?}; "fans-stale" adds {agoMs}, "nvme-whys" adds
///                 {items:[nvme-why...]}
/// nvme-why        {k,name,why,reason}
/// pending         {k,reading,durationMs}
/// active          {k}
/// active-waiting  {k,waiting}
/// withheld        {k,reason}
/// (any kind)      {k,at} — a recorded moment.
/// </code>
/// </summary>
internal static class AlertFacts
{
    /// <summary>
    /// Every object starts with "k", and JsonObject keeps insertion order, so "k" is always the
    /// first property written.
    /// </summary>
    static JsonObject K(string k) => new() { ["k"] = k };

    public static JsonObject BandMet(double? value, string unit, string band)
    {
        var o = K("band-met");
        // A null value is still written, as JSON null, and the key is kept. Renderers can rely on
        // every listed field being present even when it has no value.
        o["value"] = value;
        o["unit"] = unit;
        o["band"] = band;
        return o;
    }

    public static JsonObject ValueMet(double value, string unit, string direction, double threshold)
    {
        var o = K("value-met");
        o["value"] = value;
        o["unit"] = unit;
        o["direction"] = direction;
        o["threshold"] = threshold;
        return o;
    }

    public static JsonObject FanMet(string label, bool driven, int? lastRpm, long? lastTurningAt)
    {
        var o = K("fan-met");
        o["label"] = label;
        o["driven"] = driven;
        o["lastRpm"] = lastRpm;
        o["lastTurningAt"] = lastTurningAt;
        return o;
    }

    public static JsonObject FanStill(string label)
    {
        var o = K("fan-still");
        o["label"] = label;
        return o;
    }

    public static JsonObject LostMet(string label, double? lastValue, string unit, long lastOkAt)
    {
        var o = K("lost-met");
        o["label"] = label;
        o["lastValue"] = lastValue;
        o["unit"] = unit;
        o["lastOkAt"] = lastOkAt;
        return o;
    }

    public static JsonObject LostStill(string label)
    {
        var o = K("lost-still");
        o["label"] = label;
        return o;
    }

    public static JsonObject NvmeMet(string name, double value, double limit)
    {
        var o = K("nvme-met");
        o["name"] = name;
        o["value"] = value;
        o["limit"] = limit;
        return o;
    }

    /// <summary>What rides as fired-facts' reading — the rendered alert's own reading object,
    /// nested (not flattened).</summary>
    public static JsonObject Fired(JsonObject reading, long heldMs)
    {
        var o = K("fired");
        // The reading is attached as it is, not cloned. A JsonNode can have only one parent, so
        // the reading must not already belong to another node, or the assignment throws.
        // Afterwards it belongs to this object.
        o["reading"] = reading;
        o["heldMs"] = heldMs;
        return o;
    }

    public static JsonObject SmartChange(string model, string what, double? from, double? to)
    {
        var o = K("smart-change");
        o["model"] = model;
        o["what"] = what;
        o["from"] = from;
        o["to"] = to;
        return o;
    }

    public static JsonObject SmartChanges(IEnumerable<JsonObject> changes)
    {
        var o = K("smart-changes");
        var arr = new JsonArray();
        // Each change is cloned so that the caller's objects stay unparented and can still be
        // added elsewhere. An empty sequence gives an empty "changes" array.
        foreach (var c in changes) arr.Add(c.DeepClone());
        o["changes"] = arr;
        return o;
    }

    public static JsonObject HardwareErrors(int count, int? fatal, int? corrected, long? latestAt)
    {
        var o = K("hardware-errors");
        o["count"] = count;
        o["fatal"] = fatal;
        o["corrected"] = corrected;
        o["latestAt"] = latestAt;
        return o;
    }

    public static JsonObject BandClear(string band, double? value, string unit)
    {
        var o = K("band-clear");
        o["band"] = band;
        o["value"] = value;
        o["unit"] = unit;
        return o;
    }

    public static JsonObject ValueClear(string direction, double clearThreshold, double value, string unit)
    {
        var o = K("value-clear");
        o["direction"] = direction;
        o["clearThreshold"] = clearThreshold;
        o["value"] = value;
        o["unit"] = unit;
        return o;
    }

    public static JsonObject FanGone() => K("fan-gone");

    public static JsonObject FanTurning(int rpm)
    {
        var o = K("fan-turning");
        o["rpm"] = rpm;
        return o;
    }

    public static JsonObject LostUnlisted() => K("lost-unlisted");

    public static JsonObject LostWithheld(string reason)
    {
        var o = K("lost-withheld");
        o["reason"] = reason;
        return o;
    }

    public static JsonObject LostArriving(double? value, string unit)
    {
        var o = K("lost-arriving");
        o["value"] = value;
        o["unit"] = unit;
        return o;
    }

    public static JsonObject NvmeClear(double limit, double value)
    {
        var o = K("nvme-clear");
        o["limit"] = limit;
        o["value"] = value;
        return o;
    }

    /// <summary>The ended trend's last condition, already words, or null when there is none.</summary>
    public static JsonObject Cleared(JsonObject? words, long? afterMs)
    {
        var o = K("cleared");
        // A null words becomes JSON null, not a missing key. A given words object is cloned so the
        // caller keeps it free to attach elsewhere.
        o["words"] = words?.DeepClone();
        o["afterMs"] = afterMs;
        return o;
    }

    /// <summary>A trend's entry, held back because its condition cannot be observed right now.
    /// `why` names the condition; `reason` is written only when there is one.</summary>
    public static JsonObject Waiting(string why, string? reason = null)
    {
        var o = K("waiting");
        o["why"] = why;
        // Unlike the nullable fields of the other kinds, reason is left out rather than written as
        // null, so a "reason" key always means there is one.
        if (reason is not null) o["reason"] = reason;
        return o;
    }

    public static JsonObject FansStale(long agoMs)
    {
        // Built on Waiting, so k is "waiting", why is "fans-stale" and no reason key is written.
        var o = Waiting("fans-stale");
        o["agoMs"] = agoMs;
        return o;
    }

    public static JsonObject NvmeWhy(string name, string why, string? reason = null)
    {
        var o = K("nvme-why");
        o["name"] = name;
        o["why"] = why;
        o["reason"] = reason;
        return o;
    }

    public static JsonObject NvmeWaiting(IEnumerable<JsonObject> whys)
    {
        var o = Waiting("nvme-whys");
        // Each item is cloned, so the caller's nvme-why objects can be reused. An empty input
        // gives an empty "items" array.
        o["items"] = new JsonArray(whys.Select(w => (JsonNode?)w.DeepClone()).ToArray());
        return o;
    }

    public static JsonObject Pending(JsonObject reading, long durationMs)
    {
        var o = K("pending");
        // Cloned, unlike the reading in Fired, so the same reading object can be passed here again
        // or attached elsewhere.
        o["reading"] = reading.DeepClone();
        o["durationMs"] = durationMs;
        return o;
    }

    public static JsonObject Active() => K("active");

    /// <summary>A reopened trend that is active right now, and the Waiting object that says
    /// what it is doing — carried whole, the way Pending carries a reading.</summary>
    public static JsonObject ActiveWaiting(JsonObject waiting)
    {
        var o = K("active-waiting");
        // The waiting object is cloned, so it can still be sent on its own or nested again.
        o["waiting"] = waiting.DeepClone();
        return o;
    }

    public static JsonObject Withheld(string reason)
    {
        var o = K("withheld");
        o["reason"] = reason;
        return o;
    }

    /// <summary>A recorded moment, under the given kind.</summary>
    public static JsonObject At(string k, long at)
    {
        // k is taken as given and not checked against the listed kinds, because any kind can carry
        // "at".
        var o = K(k);
        o["at"] = at;
        return o;
    }
}

/// <summary>One reading, fully addressed, for a reading-shaped alert's facts. Unit is null for
/// a reading with no natural one.</summary>
internal sealed record AlertReading(string Id, string Label, string? Unit, double? Value, string? Reason, string Device);

/// <summary>One metric observation, fully addressed — the fact shape for an alert keyed
/// by metric rather than reading. Value is nullable because the metric may have no value.</summary>
internal sealed record AlertMetric(string Id, double? Value, string Unit, string? Band, bool Approximate, string? Reason);

/// <summary>One fan observation, fully addressed.</summary>
internal sealed record AlertFan(string Id, string Label, int? Rpm);

/// <summary>One fan channel's ownership facts for an arming decision.</summary>
internal sealed record AlertFanChannel(string ChannelId, bool Controllable, bool Auto,
    string? BlockReason, string? Unreadable, string? TachShownOn);
