/*
 * Tests the workflow template renderer against one shared execution context. That context holds a
 * workflow name, nested case-insensitive variables, a row, a failed send result with status 422
 * and an error message. Each test uses the renderer built in the constructor, which has an
 * execution repository pointed at an in-memory data source and a secret store holding Token. The
 * tests cover path rendering across roots, value typing of rendered parameters, the built-in fn
 * functions, and the exception messages for unsupported roots, functions and SQL argument lists.
 */
using Dramedor.Connector.Configuration;
using Dramedor.Connector.Models;
using Dramedor.Connector.Repositories;
using Dramedor.Connector.Services;
using Microsoft.Extensions.Options;

namespace Dramedor.Connector.Tests;

public class TemplateRendererTests
{
    private readonly WorkflowTemplateRenderer renderer;
    /// <summary>
    /// Every dictionary uses OrdinalIgnoreCase, so the path vars.region.CODE below still finds the
    /// key "code".
    /// </summary>
    private readonly WorkflowExecutionContext context = new()
    {
        Workflow = new WorkflowDefinition { Name = "orders" },
        Variables = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["region"] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["code"] = "PL" }
        },
        Row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["id"] = 5, ["name"] = "Jan" },
        Result = new ApiSendResult { IsSuccess = false, StatusCode = 422 },
        ErrorMessage = "Odrzucono"
    };

    public TemplateRendererTests()
    {
        var store = new WindowsSecretStore();
        // This is the value that {{ secrets.Token }} is expected to render as.
        store.Set("Token", "s3cret");
        renderer = new WorkflowTemplateRenderer(
            new SqlExecutionRepository(Options.Create(new DatabaseOptions { Database = "Data Source=:memory:" })), store);
    }

    [Fact]
    public async Task RendersPathsOfEveryRoot()
    {
        // The last placeholder walks below a missing row key, and the expected text shows it
        // renders as nothing rather than throwing: the output ends in "/." with no value between.
        var text = await renderer.RenderStringAsync(
            "{{ row.name }}/{{ vars.region.CODE }}/{{ workflow.name }}/{{ result.statusCode }}/{{ error.message }}/{{ secrets.Token }}/{{ row.nothing.deeper }}.",
            context, CancellationToken.None);

        Assert.Equal("Jan/PL/orders/422/Odrzucono/s3cret/.", text);
    }

    [Fact]
    public async Task LonePlaceholderKeepsItsTypeAndSurroundedOneBecomesText()
    {
        // A value that is only one placeholder keeps the raw value (the int 5, or null for a
        // missing key). A placeholder with text around it is rendered into a string.
        var parameters = await renderer.RenderParametersAsync(
            new Dictionary<string, string> { ["id"] = "{{ row.id }}", ["label"] = "id={{ row.id }}", ["none"] = "{{ row.missing }}" },
            context, CancellationToken.None);

        Assert.Equal(5, parameters["id"]);
        Assert.Equal("id=5", parameters["label"]);
        Assert.Null(parameters["none"]);
    }

    [Fact]
    public async Task EvaluatesFunctions()
    {
        // "ab" is two bytes, which Base64 encodes to four characters ending in one padding sign.
        Assert.Equal("YWI=", await renderer.EvaluateExpressionAsync("fn.base64('ab')", context, CancellationToken.None));
        Assert.True(Guid.TryParse((string?)await renderer.EvaluateExpressionAsync("fn.guid()", context, CancellationToken.None), out _));
        Assert.IsType<DateTime>(await renderer.EvaluateExpressionAsync("fn.nowUtc()", context, CancellationToken.None));
        // Extra arguments come as name/value pairs: 'a' is bound to row.id = 5, so SELECT @a + 1
        // yields 6, read back as a long.
        Assert.Equal(6L, await renderer.EvaluateExpressionAsync("fn.sqlScalar('SELECT @a + 1', 'a', row.id)", context, CancellationToken.None));
        // The SQL text here is a double-quoted literal, and each result row comes back as a
        // dictionary of column values.
        var rows = Assert.IsAssignableFrom<IEnumerable<Dictionary<string, object?>>>(await renderer.EvaluateExpressionAsync(
            "fn.sqlRows(\"SELECT 1 AS n UNION SELECT @b\", 'b', 2)", context, CancellationToken.None));
        // The column is aliased n but read as "N", so row dictionaries match keys ignoring case;
        // both values come back as long.
        Assert.Equal([1L, 2L], rows.Select(row => row["N"]));
    }

    /// <summary>
    /// fn.guid exists but takes no arguments, so a wrong count is reported as an unsupported
    /// function. A SQL function given a name without a value fails on the pair rule.
    /// </summary>
    [Theory]
    [InlineData("{{ unknown.value }}", "Unsupported expression root 'unknown'.")]
    [InlineData("{{ fn.nope() }}", "Unsupported function 'nope'.")]
    [InlineData("{{ fn.guid(1) }}", "Unsupported function 'guid'.")]
    [InlineData("{{ fn.sqlScalar('SELECT 1', 'a') }}", "SQL function arguments must be passed as name/value pairs.")]
    public async Task UnknownRootOrFunctionFails(string template, string message)
    {
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(
            () => renderer.RenderStringAsync(template, context, CancellationToken.None));
        Assert.Equal(message, exception.Message);
    }
}
