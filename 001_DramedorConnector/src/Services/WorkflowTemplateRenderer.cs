/*
 * Expands `{{ ... }}` placeholders in workflow templates into values drawn from a
 * WorkflowExecutionContext, from a few built-in `fn.` functions, or from SQL queries.
 * RenderStringAsync and RenderParametersAsync find the placeholders and hand each inner expression
 * to EvaluateExpressionAsync. That method sends `fn.` expressions to EvaluateFunctionAsync and
 * everything else to EvaluatePath. Function arguments are split by SplitArguments and resolved one
 * by one by ResolveArgumentAsync, which can recurse into nested functions or paths.
 * ConvertToString turns any result into text whenever a value has to be spliced into surrounding
 * text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dramedor.Connector.Models;
using Dramedor.Connector.Repositories;

namespace Dramedor.Connector.Services;

public sealed class WorkflowTemplateRenderer : IWorkflowTemplateRenderer
{
    /// <summary>
    /// The lazy `.*?` stops at the first closing braces, so `{{a}}{{b}}` yields two matches; group
    /// 1 holds the expression with its surrounding whitespace left out of the group.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new("{{\\s*(.*?)\\s*}}", RegexOptions.Compiled);

    private readonly ISqlExecutionRepository _sqlExecutionRepository;
    /// <summary>
    /// May be null; in that case only expressions rooted at `secrets` fail, with an
    /// InvalidOperationException from EvaluatePath.
    /// </summary>
    private readonly ISecretStore? _secretStore;

    public WorkflowTemplateRenderer(ISqlExecutionRepository sqlExecutionRepository, ISecretStore? secretStore = null)
    {
        _sqlExecutionRepository = sqlExecutionRepository;
        _secretStore = secretStore;
    }

    public async Task<string> RenderStringAsync(string template, WorkflowExecutionContext context, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(template))
        {
            return template;
        }

        var singleMatch = PlaceholderRegex.Match(template);
        // A template that is exactly one placeholder is evaluated directly; for example `{{
        // fn.nowUtc() }}` comes back as a single ISO 8601 round-trip string.
        if (singleMatch.Success && singleMatch.Index == 0 && singleMatch.Length == template.Length)
        {
            var singleResult = await EvaluateExpressionAsync(singleMatch.Groups[1].Value, context, cancellationToken);
            return ConvertToString(singleResult);
        }

        var builder = new StringBuilder(template);
        // Placeholders are replaced from last to first so that each replacement leaves the indices
        // of the earlier, still-pending matches valid.
        var placeholders = PlaceholderRegex.Matches(template).Cast<Match>().Reverse().ToList();
        foreach (var placeholder in placeholders)
        {
            var value = await EvaluateExpressionAsync(placeholder.Groups[1].Value, context, cancellationToken);
            builder.Remove(placeholder.Index, placeholder.Length);
            builder.Insert(placeholder.Index, ConvertToString(value));
        }

        return builder.ToString();
    }

    public async Task<IReadOnlyDictionary<string, object?>> RenderParametersAsync(
        IReadOnlyDictionary<string, string> parameters,
        WorkflowExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Keys are case-insensitive, so two input keys differing only in case collapse into one
        // entry and the later one wins.
        var rendered = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, template) in parameters)
        {
            rendered[key] = await RenderParameterValueAsync(template, context, cancellationToken);
        }

        return rendered;
    }

    public async Task<object?> EvaluateExpressionAsync(string expression, WorkflowExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var value = expression.Trim();
        if (value.StartsWith("fn.", StringComparison.Ordinal))
        {
            return await EvaluateFunctionAsync(value, context, cancellationToken);
        }

        return EvaluatePath(value, context);
    }

    private async Task<object?> RenderParameterValueAsync(string template, WorkflowExecutionContext context, CancellationToken cancellationToken)
    {
        var singleMatch = PlaceholderRegex.Match(template);
        // Unlike RenderStringAsync, a lone placeholder keeps its raw type here, so `{{ row.Id }}`
        // can stay an int and `{{ fn.sqlRows(...) }}` stays a list.
        if (singleMatch.Success && singleMatch.Index == 0 && singleMatch.Length == template.Length)
        {
            return await EvaluateExpressionAsync(singleMatch.Groups[1].Value, context, cancellationToken);
        }

        return await RenderStringAsync(template, context, cancellationToken);
    }

    private object? EvaluatePath(string path, WorkflowExecutionContext context)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Empty segments are dropped, so `row..Name` and `row.Name` resolve the same way.
        var segments = path.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return null;
        }

        // The `result`, `error` and `workflow` dictionaries are rebuilt on every call with the
        // default case-sensitive comparer, so `result.isSuccess` resolves while `result.IsSuccess`
        // yields null.
        object? current = segments[0] switch
        {
            "row" => context.Row,
            "vars" => context.Variables,
            "result" => context.Result is null
                ? null
                : new Dictionary<string, object?>
                {
                    ["isSuccess"] = context.Result.IsSuccess,
                    ["statusCode"] = context.Result.StatusCode,
                    ["errorMessage"] = context.Result.ErrorMessage
                },
            "error" => new Dictionary<string, object?> { ["message"] = context.ErrorMessage },
            "workflow" => new Dictionary<string, object?>
            {
                ["name"] = context.Workflow.Name,
                ["description"] = context.Workflow.Description
            },
            "system" => context.System,
            "secrets" => _secretStore ?? throw new InvalidOperationException("Magazyn sekretów nie jest dostępny."),
            _ => throw new InvalidOperationException($"Unsupported expression root '{segments[0]}'.")
        };

        for (var index = 1; index < segments.Length; index++)
        {
            if (current is IReadOnlyDictionary<string, object?> readonlyDictionary)
            {
                // A missing key leaves current null; every later segment then matches no branch,
                // so the whole path evaluates to null rather than throwing.
                readonlyDictionary.TryGetValue(segments[index], out current);
                continue;
            }

            if (current is IDictionary<string, object?> dictionary)
            {
                dictionary.TryGetValue(segments[index], out current);
                continue;
            }

            // A secret name that the store does not know also falls through to the null return
            // below.
            if (current is ISecretStore secretStore && secretStore.TryGet(segments[index], out var secretValue))
            {
                current = secretValue;
                continue;
            }

            // Any other type, including the lists returned by sqlRows, cannot be walked further,
            // so the path yields null.
            return null;
        }

        return current;
    }

    private async Task<object?> EvaluateFunctionAsync(string expression, WorkflowExecutionContext context, CancellationToken cancellationToken)
    {
        var openParen = expression.IndexOf('(');
        var closeParen = expression.LastIndexOf(')');
        if (openParen < 0 || closeParen < openParen)
        {
            throw new InvalidOperationException($"Invalid function expression '{expression}'.");
        }

        // The name runs from after `fn.` to the first `(`, and the arguments run to the last `)`.
        // For example, `fn.base64('a')` gives the name `base64` and the raw argument text `'a'`.
        var functionName = expression[3..openParen];
        var rawArguments = expression[(openParen + 1)..closeParen];
        var arguments = SplitArguments(rawArguments);

        return functionName switch
        {
            "nowUtc" when arguments.Count == 0 => DateTime.UtcNow,
            "guid" when arguments.Count == 0 => Guid.NewGuid().ToString(),
            "base64" when arguments.Count == 1 => Convert.ToBase64String(Encoding.UTF8.GetBytes(ConvertToString(await ResolveArgumentAsync(arguments[0], context, cancellationToken)))),
            "sqlScalar" when arguments.Count >= 1 => await EvaluateSqlScalarAsync(arguments, context, cancellationToken),
            "sqlRows" when arguments.Count >= 1 => await EvaluateSqlRowsAsync(arguments, context, cancellationToken),
            _ => throw new InvalidOperationException($"Unsupported function '{functionName}'.")
        };
    }

    private async Task<object?> EvaluateSqlScalarAsync(IReadOnlyList<string> arguments, WorkflowExecutionContext context, CancellationToken cancellationToken)
    {
        // The first argument is the query text; any remaining arguments become its named
        // parameters.
        var query = ConvertToString(await ResolveArgumentAsync(arguments[0], context, cancellationToken));
        IReadOnlyDictionary<string, object?> parameters = await ResolveFunctionParametersAsync(arguments.Skip(1).ToList(), context, cancellationToken);
        return await _sqlExecutionRepository.QueryScalarAsync(query, parameters, cancellationToken);
    }

    private async Task<object?> EvaluateSqlRowsAsync(IReadOnlyList<string> arguments, WorkflowExecutionContext context, CancellationToken cancellationToken)
    {
        var query = ConvertToString(await ResolveArgumentAsync(arguments[0], context, cancellationToken));
        IReadOnlyDictionary<string, object?> parameters = await ResolveFunctionParametersAsync(arguments.Skip(1).ToList(), context, cancellationToken);
        var rows = await _sqlExecutionRepository.QueryRowsAsync(query, parameters, cancellationToken);
        // Each row is copied into a case-insensitive dictionary. If rendered as text, the list
        // becomes a JSON array through ConvertToString.
        return rows.Select(row => row.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    private async Task<IReadOnlyDictionary<string, object?>> ResolveFunctionParametersAsync(
        IReadOnlyList<string> arguments,
        WorkflowExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Arguments come in pairs. For example, `'id', row.Id, 'kind', 'x'` produces the
        // parameters id and kind, and an odd count is rejected.
        if (arguments.Count % 2 != 0)
        {
            throw new InvalidOperationException("SQL function arguments must be passed as name/value pairs.");
        }

        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < arguments.Count; index += 2)
        {
            var name = ConvertToString(await ResolveArgumentAsync(arguments[index], context, cancellationToken));
            object? value = await ResolveArgumentAsync(arguments[index + 1], context, cancellationToken);
            // Names are compared case-insensitively, so a repeated name keeps the last value.
            parameters[name] = value;
        }

        return parameters;
    }

    private async Task<object?> ResolveArgumentAsync(string argument, WorkflowExecutionContext context, CancellationToken cancellationToken)
    {
        var trimmed = argument.Trim();
        // The quotes are only stripped and the inner text is returned as is; it is neither
        // unescaped nor evaluated as a path.
        if ((trimmed.StartsWith('"') && trimmed.EndsWith('"')) || (trimmed.StartsWith('\'') && trimmed.EndsWith('\'')))
        {
            return trimmed[1..^1];
        }

        // The checks run in order, so `true` becomes a bool, `null` becomes null, `42` becomes an
        // int and `3.5` becomes a decimal. A number too large for int also ends up as a decimal.
        if (bool.TryParse(trimmed, out var boolValue))
        {
            return boolValue;
        }

        if (string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
        {
            return intValue;
        }

        if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue))
        {
            return decimalValue;
        }

        if (trimmed.StartsWith("fn.", StringComparison.Ordinal))
        {
            return await EvaluateFunctionAsync(trimmed, context, cancellationToken);
        }

        // Anything left over is treated as a context path, such as `row.Id`.
        return EvaluatePath(trimmed, context);
    }

    private static List<string> SplitArguments(string arguments)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return result;
        }

        var builder = new StringBuilder();
        var inSingleQuotes = false;
        var inDoubleQuotes = false;
        var depth = 0;

        // Commas split arguments only at the top level, outside quotes and nested parentheses. For
        // example, `'x', fn.base64('a,b'), 2` yields the three arguments `'x'`, `fn.base64('a,b')`
        // and `2`.
        foreach (var ch in arguments)
        {
            switch (ch)
            {
                case '\'' when !inDoubleQuotes:
                    inSingleQuotes = !inSingleQuotes;
                    builder.Append(ch);
                    continue;
                case '"' when !inSingleQuotes:
                    inDoubleQuotes = !inDoubleQuotes;
                    builder.Append(ch);
                    continue;
                case '(' when !inSingleQuotes && !inDoubleQuotes:
                    depth++;
                    builder.Append(ch);
                    continue;
                case ')' when !inSingleQuotes && !inDoubleQuotes:
                    depth--;
                    builder.Append(ch);
                    continue;
                case ',' when !inSingleQuotes && !inDoubleQuotes && depth == 0:
                    // Consecutive commas produce an empty argument, which ResolveArgumentAsync
                    // later resolves through EvaluatePath as null.
                    result.Add(builder.ToString().Trim());
                    builder.Clear();
                    continue;
            }

            builder.Append(ch);
        }

        // A trailing comma followed by nothing adds no final empty argument, because the builder
        // is empty at that point.
        if (builder.Length > 0)
        {
            result.Add(builder.ToString().Trim());
        }

        return result;
    }

    private static string ConvertToString(object? value)
    {
        // Null renders as an empty string and dates use the invariant `O` format. Reference-type
        // sequences, such as sqlRows output, become JSON. Everything else uses invariant
        // formatting, so the decimal 3.5 becomes `3.5` and true becomes `True`.
        return value switch
        {
            null => string.Empty,
            string text => text,
            DateTime dateTime => dateTime.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("O", CultureInfo.InvariantCulture),
            IEnumerable<object?> sequence => JsonSerializer.Serialize(sequence),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }
}
