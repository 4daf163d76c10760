/*
 * Request-body types deserialized from JSON, one per endpoint shape. Field and key values are held
 * as JsonElement so that any JSON type passes through until a handler converts it. Strings default
 * to empty, while optional lists and dictionaries stay null when the JSON omits them.
 */
using System.Text.Json;

namespace Dramedor.R2API;

public class PracownicyBody
{
    public int firma { get; set; }
    public string filter { get; set; } = string.Empty;
    public List<string>? fields { get; set; }
}

public class RcpBody
{
    public string kartaRcp { get; set; } = string.Empty;
    public string identyfikator { get; set; } = string.Empty;
    public string dataCzas { get; set; } = string.Empty;
    public string formatDataCzas { get; set; } = string.Empty;
    public int rodzajRejestracji { get; set; }
    public bool nieSprawdzajHarmongramu { get; set; }
    public bool bypassParams { get; set; }
}

public class UpdatePracownikBody
{
    public int firma { get; set; }
    public int x_I { get; set; }
    public Dictionary<string, JsonElement>? fields { get; set; }
}

public class TableFieldsBody
{
    public string tableName { get; set; } = string.Empty;
    public int firma { get; set; }
    public string? filter { get; set; }
}

public class TableSearchBody
{
    public string tableName { get; set; } = string.Empty;
    public int firma { get; set; }
    public string? filter { get; set; }
    public List<string>? fields { get; set; }
    public Dictionary<string, JsonElement>? parameters { get; set; }
    /// <summary>
    /// Nullable, so an absent limit can be told apart from an explicit 0.
    /// </summary>
    public int? limit { get; set; }
}

public class TableUpdateBody
{
    public string tableName { get; set; } = string.Empty;
    public string keyField { get; set; } = string.Empty;
    /// <summary>
    /// When the JSON omits keyValue, it stays a default JsonElement whose ValueKind is Undefined
    /// rather than null; the same holds in TableDeleteBody.
    /// </summary>
    public JsonElement keyValue { get; set; }
    public int firma { get; set; }
    public string? filter { get; set; }
    public Dictionary<string, JsonElement>? fields { get; set; }
}

public class TableInsertBody
{
    public string tableName { get; set; } = string.Empty;
    public int firma { get; set; }
    public string? filter { get; set; }
    public Dictionary<string, JsonElement>? fields { get; set; }
}

public class TableDeleteBody
{
    public string tableName { get; set; } = string.Empty;
    public string keyField { get; set; } = string.Empty;
    public JsonElement keyValue { get; set; }
    public int firma { get; set; }
    public string? filter { get; set; }
}

public class CheckHandlesStatus
{
    /// <summary>
    /// Both lists start empty rather than null; CheckHandles.GetHandle would also treat null as
    /// empty.
    /// </summary>
    public List<string> handlesToRefresh { get; set; } = new List<string>();

    public List<string> handlesToOpen { get; set; } = new List<string>();
    public int firma { get; set; }
    public bool pokazWszystkie { get; set; }
}
