// Stand-in for the workspace host's database provider: collections made from definition files,
// kept in memory. Every row also carries the standard columns; an undeclared column is refused.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using static Dorravel.Workspace.StandIn.Answers;

namespace Dorravel.Workspace.StandIn;

public class StandInDatabase
{
    private static readonly (string Name, AttributeDataType Type)[] Standard =
    {
        ("Id", AttributeDataType.Identifier), ("CreatedOn", AttributeDataType.DateTime), ("CreatedBy", AttributeDataType.Identifier),
        ("UpdatedOn", AttributeDataType.DateTime), ("UpdatedBy", AttributeDataType.Identifier), ("IsDeleted", AttributeDataType.Boolean),
        ("DeletedOn", AttributeDataType.DateTime), ("DeletedBy", AttributeDataType.Identifier),
    };

    private static readonly JsonSerializerOptions DefinitionJson = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

    private sealed class Definition
    {
        public string Name { get; set; } = "";
        public List<AttributeInfo> Attributes { get; set; } = new();
    }

    private sealed class Collection
    {
        public Dictionary<string, AttributeDataType> Columns { get; } = new(StringComparer.Ordinal);
        public List<Dictionary<string, object?>> Rows { get; } = new();
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Collection> _collections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _information = new(StringComparer.Ordinal);
    private static DatabaseErrorCodes Codes => ErrorCodes.Get().Database();

    public APIResult CreateCollection(CreateCollectionUsingDefinitionFileObjectModel model)
    {
        var definition = JsonSerializer.Deserialize<Definition>(model.CollectionDefinition, DefinitionJson)!;
        lock (_gate)
        {
            if (_collections.ContainsKey(definition.Name)) return Codes.COLLECTION_ALREADY_EXISTS.GetAPIResult(definition.Name + " already exists");
            var collection = new Collection();
            foreach (var (name, type) in Standard) collection.Columns[name] = type;
            foreach (var attribute in definition.Attributes) collection.Columns[attribute.Name] = attribute.DataType;
            _collections[definition.Name] = collection;
        }
        return Done(null);
    }

    public APIResult InsertInformation(InsertCollectionInformationModel model)
    {
        var definition = JsonSerializer.Deserialize<Definition>(model.CollectionDefinition, DefinitionJson)!;
        lock (_gate)
        {
            if (!_information.TryAdd(definition.Name, model.CollectionDefinition))
                return Codes.COLLECTION_ALREADY_EXISTS.GetAPIResult(definition.Name + " information already exists");
        }
        return Done(null);
    }

    public APIResult DeleteInformation(DeleteCollectionInformationModel model)
    {
        lock (_gate) return _information.Remove(model.CollectionName) ? Done(null) : Codes.COLLECTION_NOT_FOUND.GetAPIResult(model.CollectionName);
    }

    public APIResult DeleteCollection(DeleteCollectionModel model)
    {
        lock (_gate) return _collections.Remove(model.Collection) ? Done(null) : Codes.COLLECTION_NOT_FOUND.GetAPIResult(model.Collection);
    }

    public APIResult AddAttribute(AddAttributeModel model)
    {
        lock (_gate)
        {
            if (!_collections.TryGetValue(model.Collection, out var collection)) return Codes.COLLECTION_NOT_FOUND.GetAPIResult(model.Collection);
            if (!collection.Columns.TryAdd(model.AttributeInfo.Name, model.AttributeInfo.DataType))
                return Codes.ATTRIBUTE_ALREADY_EXISTS.GetAPIResult(model.AttributeInfo.Name);
            return Done(null);
        }
    }

    public APIResult GetRecords(GetRecordsModel model)
    {
        lock (_gate)
        {
            if (!_collections.TryGetValue(model.Collection, out var collection)) return Codes.COLLECTION_NOT_FOUND.GetAPIResult(model.Collection);
            var conditions = new List<(string Name, string? Text, bool CaseSensitive)>();
            foreach (var item in model.Parameters)
            {
                if (!collection.Columns.TryGetValue(item.Name, out var type)) return Codes.ATTRIBUTE_NOT_FOUND.GetAPIResult(model.Collection + "." + item.Name);
                if (!TryConvert(item.Value, type, out var value)) return Codes.DATA_NOT_VALID.GetAPIResult(item.Name);
                conditions.Add((item.Name, AsText(value), item.CaseSensitive));
            }
            IEnumerable<Dictionary<string, object?>> rows = collection.Rows.Where(row => conditions.All(condition =>
                string.Equals(AsText(row.GetValueOrDefault(condition.Name)), condition.Text,
                    condition.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)));
            if (model.SelectSettings is { PageSize: > 0 } select) rows = rows.Take(select.PageSize);
            var found = rows.Select(row => collection.Columns.Keys.ToDictionary(name => name, name => row.GetValueOrDefault(name))).ToList();
            return found.Count == 0 ? Codes.NO_DATA_FOUND.GetAPIResult(model.Collection) : Done(found);
        }
    }

    public APIResult Insert(InsertRecordModel model)
    {
        lock (_gate)
        {
            if (!_collections.TryGetValue(model.Collection, out var collection)) return Codes.COLLECTION_NOT_FOUND.GetAPIResult(model.Collection);
            var row = new Dictionary<string, object?>();
            if (Write(collection, model.Collection, model.Data!, row) is { } refused) return refused;
            var id = Guid.NewGuid();
            row["Id"] = id;
            row["CreatedOn"] = DateTime.UtcNow;
            row["CreatedBy"] = model.UserId;
            row["IsDeleted"] = false;
            collection.Rows.Add(row);
            return Done(id);
        }
    }

    public APIResult Update(UpdateRecordByIdModel model)
    {
        lock (_gate)
        {
            if (!_collections.TryGetValue(model.Collection, out var collection)) return Codes.COLLECTION_NOT_FOUND.GetAPIResult(model.Collection);
            var row = collection.Rows.FirstOrDefault(row => Equals(row["Id"], model.Id));
            if (row == null) return Codes.RECORD_NOT_FOUND.GetAPIResult(model.Id.ToString());
            var patch = new Dictionary<string, object?>();
            if (Write(collection, model.Collection, model.Data, patch) is { } refused) return refused;
            foreach (var (name, value) in patch) row[name] = value;
            row["UpdatedOn"] = DateTime.UtcNow;
            return Done(model.Id);
        }
    }

    public APIResult Delete(DeleteRecordByIdModel model) => Delete(model.Collection, new[] { model.Id });

    public APIResult Delete(DeleteRecordsByIdsModel model) => Delete(model.Collection, model.Ids);

    private APIResult Delete(string collectionName, IReadOnlyCollection<Guid> ids)
    {
        lock (_gate)
        {
            if (!_collections.TryGetValue(collectionName, out var collection)) return Codes.COLLECTION_NOT_FOUND.GetAPIResult(collectionName);
            var removed = collection.Rows.RemoveAll(row => row["Id"] is Guid id && ids.Contains(id));
            return removed == 0 && ids.Count == 1 ? Codes.RECORD_NOT_FOUND.GetAPIResult(ids.First().ToString()) : Done(removed);
        }
    }

    private static APIResult? Write(Collection collection, string collectionName, IDictionary<string, object?> data, Dictionary<string, object?> into)
    {
        foreach (var (name, value) in data)
        {
            if (!collection.Columns.TryGetValue(name, out var type))
                return Codes.ATTRIBUTE_NOT_FOUND.GetAPIResult($"{collectionName} has no column {name}");
            if (!TryConvert(value, type, out var stored))
                return Codes.DATA_NOT_VALID.GetAPIResult($"{collectionName}.{name} does not take {value}");
            into[name] = stored;
        }
        return null;
    }

    /// <summary>A value in the form its column keeps it: Guid, decimal, bool, UTC DateTime or text.</summary>
    private static bool TryConvert(object? value, AttributeDataType type, out object? stored)
    {
        stored = null;
        if (value is null || value is JsonElement { ValueKind: JsonValueKind.Null }) return true;
        var text = value is JsonElement { ValueKind: JsonValueKind.String } element ? element.GetString() : value as string;
        switch (type)
        {
            case AttributeDataType.Identifier:
                if (value is Guid guid) { stored = guid; return true; }
                if (Guid.TryParse(text, out guid)) { stored = guid; return true; }
                return text is not null && text.Trim().Length == 0;
            case AttributeDataType.Number:
                if (value is decimal or int or long or double or float or short) { stored = Convert.ToDecimal(value, CultureInfo.InvariantCulture); return true; }
                if (value is JsonElement { ValueKind: JsonValueKind.Number } number) { stored = number.GetDecimal(); return true; }
                if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) { stored = parsed; return true; }
                return false;
            case AttributeDataType.Boolean:
                if (value is bool flag) { stored = flag; return true; }
                if (value is JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } truth) { stored = truth.GetBoolean(); return true; }
                if (bool.TryParse(text, out flag)) { stored = flag; return true; }
                return false;
            case AttributeDataType.DateTime:
                if (value is DateTime date) { stored = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc); return true; }
                if (value is DateTimeOffset offset) { stored = offset.UtcDateTime; return true; }
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)) { stored = DateTime.SpecifyKind(date, DateTimeKind.Utc); return true; }
                return false;
            case AttributeDataType.Json:
                stored = text ?? (value is JsonElement raw ? raw.GetRawText() : JsonSerializer.Serialize(value));
                return true;
            default:
                stored = text ?? (value is JsonElement other ? other.GetRawText() : Convert.ToString(value, CultureInfo.InvariantCulture));
                return true;
        }
    }

    /// <summary>Values compare as invariant text.</summary>
    private static string? AsText(object? value) => value switch
    {
        null => null,
        Guid guid => guid.ToString("D"),
        DateTime date => date.ToString("O", CultureInfo.InvariantCulture),
        decimal number => number.ToString("G29", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };
}
