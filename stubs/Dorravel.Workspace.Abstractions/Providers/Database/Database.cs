// Stand-in for the workspace host's library: the database provider's actions, request models,
// codes and the organization helpers.
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Abstractions.Providers.Database;

public class DatabaseActions
{
    public string GetRecords => "HWS_PROVIDER_DATABASE_GET_RECORDS";
    public string InsertRecord => "HWS_PROVIDER_DATABASE_INSERT_RECORD";
    public string UpdateRecordById => "HWS_PROVIDER_DATABASE_UPDATE_RECORD_BY_ID";
    public string DeleteRecordById => "HWS_PROVIDER_DATABASE_DELETE_RECORD_BY_ID";
    public string DeleteRecordsByIds => "HWS_PROVIDER_DATABASE_DELETE_RECORDS_BY_IDS";
    public string AddAttribute => "HWS_PROVIDER_DATABASE_ADD_ATTRIBUTE";
    public string CreateCollectionUsingDefinitionFileObject => "HWS_PROVIDER_DATABASE_CREATE_COLLECTION_USING_DEFINITION_FILE_OBJECT";
    public string InsertCollectionInformation => "HWS_PROVIDER_DATABASE_INSERT_COLLECTION_INFORMATION";
    public string DeleteCollectionInformation => "HWS_PROVIDER_DATABASE_DELETE_COLLECTION_INFORMATION";
    public string DeleteCollection => "HWS_PROVIDER_DATABASE_DELETE_COLLECTION";
}

public static class DatabaseActionsExtension
{
    public static DatabaseActions Database(this ProviderActions actions) => new();
}

public class DatabaseErrorCodes
{
    public readonly ErrorCode NO_DATA_FOUND = ErrorCodes.Code("NO_DATA_FOUND");
    public readonly ErrorCode ATTRIBUTE_ALREADY_EXISTS = ErrorCodes.Code("ATTRIBUTE_ALREADY_EXISTS");
    public readonly ErrorCode COLLECTION_ALREADY_EXISTS = ErrorCodes.Code("COLLECTION_ALREADY_EXISTS");
    public readonly ErrorCode COLLECTION_NOT_FOUND = ErrorCodes.Code("COLLECTION_NOT_FOUND");
    public readonly ErrorCode ATTRIBUTE_NOT_FOUND = ErrorCodes.Code("ATTRIBUTE_NOT_FOUND");
    public readonly ErrorCode RECORD_NOT_FOUND = ErrorCodes.Code("RECORD_NOT_FOUND");
    public readonly ErrorCode DATA_NOT_VALID = ErrorCodes.Code("DATA_NOT_VALID");
}

public static class DatabaseErrorCodesExtension
{
    public static DatabaseErrorCodes Database(this ErrorCodes codes) => new();
}

public enum AttributeCondition
{
    equalsvalue,
}

public enum AttributeDataType
{
    ShortText,
    LongText,
    Number,
    Boolean,
    DateTime,
    Identifier,
    Json,
}

public class AttributeInfo
{
    public string Name { get; set; } = "";
    public AttributeDataType DataType { get; set; }
}

public class DatabaseQuerySearchItem
{
    public string Name { get; set; } = "";
    public AttributeCondition Condition { get; set; }
    public object? Value { get; set; }
    public bool CaseSensitive { get; set; }
}

public class SelectSettings
{
    /// <summary>At most this many rows; 0 means all.</summary>
    public int PageSize { get; set; }
}

public class GetRecordsModel
{
    public string Collection { get; set; } = "";
    public List<DatabaseQuerySearchItem> Parameters { get; set; } = new();
    public SelectSettings? SelectSettings { get; set; }
}

public class InsertRecordModel
{
    public string Collection { get; set; } = "";
    public Dictionary<string, object> Data { get; set; } = new();
    public Guid? UserId { get; set; }
}

public class UpdateRecordByIdModel
{
    public string Collection { get; set; } = "";
    public Guid Id { get; set; }
    public Dictionary<string, object?> Data { get; set; } = new();
}

public class DeleteRecordByIdModel
{
    public string Collection { get; set; } = "";
    public Guid Id { get; set; }
}

public class DeleteRecordsByIdsModel
{
    public string Collection { get; set; } = "";
    public List<Guid> Ids { get; set; } = new();
}

public class AddAttributeModel
{
    public string Collection { get; set; } = "";
    public AttributeInfo AttributeInfo { get; set; } = new();
}

public class CreateCollectionUsingDefinitionFileObjectModel
{
    /// <summary>The definition file's text: a Name and its Attributes.</summary>
    public string CollectionDefinition { get; set; } = "";
}

public class InsertCollectionInformationModel
{
    public string CollectionDefinition { get; set; } = "";
}

public class DeleteCollectionInformationModel
{
    public string Code { get; set; } = "";
    public string CollectionName { get; set; } = "";
}

public class DeleteCollectionModel
{
    public string Collection { get; set; } = "";
}

/// <summary>The organization of the signed-in user, asked of the host.</summary>
public static class CurrentOrganizationRecords
{
    public const string GetOrganizationIdAction = "HWS_PROVIDER_AUTHENTICATION_GET_CURRENT_ORGANIZATION_ID";

    /// <summary>Null when nobody is signed in or the user has no organization.</summary>
    public static async Task<Guid?> GetOrganizationId(IComponentActions actions)
    {
        var result = await actions.RunAction(new DorravelWorkspaceComponentActionRequest { Action = GetOrganizationIdAction });
        return result.Success && Guid.TryParse(result.Data?.ToString(), out var id) && id != Guid.Empty ? id : null;
    }
}

/// <summary>Gives existing collections an Organization column and fills it where it is empty.</summary>
public static class OrganizationColumnMigration
{
    public static async Task<APIResult> AddAndBackfillAsync(IComponentActions actions, WorkspaceEnvironment environment, IEnumerable<string> collections)
    {
        var database = Actions.Get().Provider().Database();
        var codes = ErrorCodes.Get().Database();
        foreach (var collection in collections)
        {
            var added = await actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = database.AddAttribute,
                Data = new AddAttributeModel
                {
                    Collection = collection,
                    AttributeInfo = new AttributeInfo { Name = "Organization", DataType = AttributeDataType.Identifier },
                },
            });
            if (!added.Success && added.ErrorCode != codes.ATTRIBUTE_ALREADY_EXISTS.Code) return added;

            var rows = await actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = database.GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = new() { new DatabaseQuerySearchItem { Name = "Organization", Condition = AttributeCondition.equalsvalue, Value = null } },
                },
            });
            if (!rows.Success)
            {
                if (rows.ErrorCode == codes.NO_DATA_FOUND.Code) continue;
                return rows;
            }
            foreach (var row in (IEnumerable<Dictionary<string, object>>)rows.Data!)
            {
                var updated = await actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = database.UpdateRecordById,
                    Data = new UpdateRecordByIdModel
                    {
                        Collection = collection,
                        Id = (Guid)row["Id"],
                        Data = new() { ["Organization"] = environment.OrganizationId },
                    },
                });
                if (!updated.Success) return updated;
            }
        }
        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }
}
