/*
 * Edits YAML workflow definitions held by WorkflowEditorService in a textarea, keeps a
 * browser-side diagram in step with them, and starts runs in a side dialog. On initialization and
 * on refresh the file list is reloaded, a selection is kept or chosen, and that file's text is
 * read into content. The textarea, the save path and the diagram all share that single string.
 * After every render the page passes content and the selected name to the script function
 * workflowDiagram.render with a reference back to itself, through which the script can call
 * UpdateDiagramValue to rewrite one YAML value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using Dramedor.Connector.Components.Dialogs;
using Dramedor.Connector.Services;

namespace Dramedor.Connector.Components.Pages;

[Route("/")]
public class Workflows : ComponentBase, IDisposable
{
    [Inject]
    private WorkflowEditorService Editor { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    private IReadOnlyList<string> files = [];
    private string selectedFile = string.Empty;
    private string content = string.Empty;
    /// <summary>
    /// Null or blank hides the alert; loading or switching a file clears it.
    /// </summary>
    private string? message;
    private AlertStyle messageStyle = AlertStyle.Info;
    /// <summary>
    /// Created on the first render and reused on every later one, so the script always calls back
    /// into this instance; it is released in Dispose.
    /// </summary>
    private DotNetObjectReference<Workflows>? diagramReference;

    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        diagramReference ??= DotNetObjectReference.Create(this);
        // Runs after every render, not just the first, so each edit to content redraws the
        // diagram; "workflow-diagram" is the id of the div in the right-hand pane.
        await JS.InvokeVoidAsync("workflowDiagram.render", "workflow-diagram", content, selectedFile, diagramReference);
    }

    private async Task ReloadAsync()
    {
        files = [.. Editor.GetFileNames()];

        // The case-insensitive check keeps the current choice across refreshes while a file of
        // that name still exists; otherwise the first listed file is taken, or an empty name when
        // there are none.
        if (!files.Contains(selectedFile, StringComparer.OrdinalIgnoreCase))
        {
            selectedFile = files.FirstOrDefault() ?? string.Empty;
        }

        // With no file selected nothing is read, so content keeps its previous text.
        if (!string.IsNullOrWhiteSpace(selectedFile))
        {
            content = await Editor.ReadAsync(selectedFile);
        }

        message = null;
    }

    private async Task ChangeWorkflow(ChangeEventArgs args)
    {
        // A missing select value becomes an empty name, which is then passed to ReadAsync as is.
        selectedFile = args.Value?.ToString() ?? string.Empty;
        content = await Editor.ReadAsync(selectedFile);
        message = null;
    }

    private async Task SaveAsync()
    {
        // A null result lets the save go ahead; any other text is shown as a danger alert and
        // nothing is written.
        var error = Editor.Validate(content);

        if (error is not null)
        {
            Show(error, AlertStyle.Danger);
            return;
        }

        await Editor.SaveAsync(selectedFile, content);
        Show("Zapisano zmiany w pliku YAML.", AlertStyle.Success);
    }

    private void RunAsync()
    {
        // Not awaited: the side dialog opens and the method returns at once, handing the selected
        // file name to the dialog as its WorkflowFileName parameter; clicks on the mask do not
        // close it.
        DialogService.OpenSide<WorkflowRunDialog>(
            "Uruchamianie workflow",
            new Dictionary<string, object> { ["WorkflowFileName"] = selectedFile },
            new SideDialogOptions { Position = DialogPosition.Right, ShowMask = true, CloseDialogOnOverlayClick = false, Width = "440px" });
    }

    /// <summary>
    /// Called from the diagram script with a zero-based index into content split on '\n' and the
    /// new value. It returns the whole updated text, or the unchanged text when the index is out of
    /// range or the line has no colon.
    /// </summary>
    [JSInvokable]
    public string UpdateDiagramValue(int line, string value)
    {
        var lines = content.Split('\n');

        if (line < 0 || line >= lines.Length)
        {
            return content;
        }

        // Only the first colon counts, so the key is everything before it and the replaced part is
        // everything after it.
        var colon = lines[line].IndexOf(':');

        if (colon < 0)
        {
            return content;
        }

        // The value is quoted if the old one began with a quote, or if it holds a colon, a hash or
        // a line break, which would change the YAML unquoted. Either kind of quote is rewritten as
        // a double-quoted string, with backslashes escaped first, then double quotes and line
        // breaks. For example, a"b becomes "a\"b".
        var suffix = lines[line][(colon + 1)..].TrimStart();
        var encoded = suffix.StartsWith('"') || suffix.StartsWith('\'') || value.IndexOfAny([':', '#', '\n']) >= 0
            ? "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\""
            : value;

        // Keeps the key and its indentation, then adds one space and the encoded value; the line
        // name: old with value a:b becomes   name: "a:b" because the value holds a colon.
        lines[line] = lines[line][..(colon + 1)] + " " + encoded;
        // Writing back into content means the textarea and the next diagram render both use the
        // new text.
        content = string.Join('\n', lines);
        return content;
    }

    public void Dispose()
    {
        diagramReference?.Dispose();
    }

    private void Show(string text, AlertStyle style)
    {
        message = text;
        messageStyle = style;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "page-heading");
        __builder.AddMarkupContent(2, "<div><h1>Workflow</h1><p>Edytuj definicję YAML i uruchamiaj synchronizację.</p></div>\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "workflow-actions");
        __builder.OpenElement(5, "select");
        // The select's value follows selectedFile, so the shown option matches after a reload
        // picks a different file.
        __builder.AddAttribute(6, "value", selectedFile);
        __builder.AddAttribute<ChangeEventArgs>(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, new Func<ChangeEventArgs, Task>(ChangeWorkflow)));
        __builder.AddAttribute(8, "aria-label", "Wybierz workflow");
        foreach (var file in files)
        {
            __builder.OpenElement(9, "option");
            __builder.AddAttribute(10, "value", file);
            __builder.AddContent(11, file);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n        ");
        __builder.OpenComponent<RadzenButton>(13);
        __builder.AddComponentParameter(14, "Text", "Odśwież");
        __builder.AddComponentParameter(15, "ButtonStyle", ButtonStyle.Secondary);
        __builder.AddComponentParameter(16, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ReloadAsync)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(17, "\n        ");
        __builder.OpenComponent<RadzenButton>(18);
        __builder.AddComponentParameter(19, "Text", "Uruchom teraz");
        __builder.AddComponentParameter(20, "ButtonStyle", ButtonStyle.Secondary);
        __builder.AddComponentParameter(21, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(RunAsync)));
        // Run and save are both disabled while no file is selected, so neither can be started with
        // an empty name from this page.
        __builder.AddComponentParameter(22, "Disabled", string.IsNullOrWhiteSpace(selectedFile));
        __builder.CloseComponent();
        __builder.AddMarkupContent(23, "\n        ");
        __builder.OpenComponent<RadzenButton>(24);
        __builder.AddComponentParameter(25, "Text", "Zapisz zmiany");
        __builder.AddComponentParameter(26, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(SaveAsync)));
        __builder.AddComponentParameter(27, "Disabled", string.IsNullOrWhiteSpace(selectedFile));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(message))
        {
            __builder.OpenComponent<RadzenAlert>(28);
            __builder.AddComponentParameter(29, "AlertStyle", messageStyle);
            __builder.AddComponentParameter(30, "class", "page-alert");
            __builder.AddAttribute(31, "ChildContent", (RenderFragment)((__builder2) => __builder2.AddContent(32, message)));
            __builder.CloseComponent();
        }
        __builder.OpenComponent<RadzenSplitter>(33);
        __builder.AddComponentParameter(34, "class", "workflow-splitter");
        __builder.AddComponentParameter(35, "Orientation", Orientation.Horizontal);
        __builder.AddAttribute(36, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<RadzenSplitterPane>(37);
            __builder2.AddComponentParameter(38, "Size", "33%");
            __builder2.AddComponentParameter(39, "Min", "320px");
            __builder2.AddAttribute(40, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.OpenComponent<RadzenCard>(41);
                __builder3.AddComponentParameter(42, "class", "editor-card");
                __builder3.AddAttribute(43, "ChildContent", (RenderFragment)((__builder4) => {
                    __builder4.OpenElement(44, "h2");
                    __builder4.AddContent(45, "YAML ");
                    __builder4.OpenElement(46, "small");
                    // Counts newline characters plus one, so empty content shows 1.
                    __builder4.AddContent(47, content.Split('\n').Length);
                    __builder4.AddContent(48, " linii");
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(49, "\n            ");
                    __builder4.OpenElement(50, "textarea");
                    __builder4.AddAttribute(51, "id", "yaml-editor");
                    __builder4.AddAttribute(52, "class", "yaml-editor");
                    __builder4.AddAttribute(53, "spellcheck", "false");
                    __builder4.AddAttribute(54, "aria-label", "Definicja YAML");
                    __builder4.AddAttribute(55, "value", BindConverter.FormatValue(content));
                    // Updates content on every input event, not only on change, so a save and the
                    // next diagram render both see the text as typed.
                    __builder4.AddAttribute<ChangeEventArgs>(56, "oninput", EventCallback.Factory.CreateBinder(this, (string __value) => content = __value, content));
                    // Tells the renderer that the browser itself changes the value attribute, so a
                    // re-render does not overwrite the text the user is typing.
                    __builder4.SetUpdatesAttributeName("value");
                    __builder4.CloseElement();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(57, "\n    ");
            __builder2.OpenComponent<RadzenSplitterPane>(58);
            __builder2.AddComponentParameter(59, "Min", "420px");
            __builder2.AddAttribute(60, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.OpenComponent<RadzenCard>(61);
                __builder3.AddComponentParameter(62, "class", "diagram-card");
                __builder3.AddAttribute(63, "ChildContent", (RenderFragment)((__builder4) => {
                    __builder4.AddMarkupContent(64, "<h2>Diagram definicji</h2>\n            <div id=\"workflow-diagram\" class=\"workflow-diagram\" aria-label=\"Diagram definicji YAML\"></div>");
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
