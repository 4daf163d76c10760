/*
 * Shows a form for a secret's name and masked value and, on submit, passes both to
 * ISecretStore.Set, then closes the Radzen dialog with the name as its result. The render tree
 * binds the two inputs to the single form instance, which Save reads after the form's Submit
 * callback fires. An ArgumentException from the store is kept in error and shown in a danger alert
 * on the next render, and the dialog stays open. The save button stays disabled until both fields
 * hold non-blank text.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Dramedor.Connector.Services;

namespace Dramedor.Connector.Components.Dialogs;

public class SecretDialog : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The integer first argument on each builder call is a sequence number; each must stay
        // fixed and unique for its position, because Blazor compares renders by these numbers.
        __builder.OpenComponent<RadzenTemplateForm<SecretDialog.SecretForm>>(0);
        __builder.AddComponentParameter(1, "Data", form);
        __builder.AddComponentParameter(2, "Submit", EventCallback.Factory.Create<SecretDialog.SecretForm>(this, new Action<SecretDialog.SecretForm>(Save)));
        __builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context =>
        {
            return (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(4, "div");
                __builder2.AddAttribute(5, "class", "form-stack");
                __builder2.OpenElement(6, "label");
                __builder2.AddMarkupContent(7, "Nazwa sekretu\n            ");
                __builder2.OpenComponent<RadzenTextBox>(8);
                __builder2.AddComponentParameter(9, "Name", "Name");
                __builder2.AddComponentParameter(10, "Placeholder", "np. R2_PASSWORD");
                __builder2.AddComponentParameter(11, "Style", "width:100%");
                __builder2.AddComponentParameter(12, "Value", form.Name);
                // ValueChanged writes each edit back into form.Name, and ValueExpression lets the
                // edit context identify the field, which together give two-way binding.
                __builder2.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, RuntimeHelpers.CreateInferredEventCallback(this, (Action<string>)(__value => form.Name = __value), form.Name)));
                __builder2.AddComponentParameter(14, "ValueExpression", (Expression<Func<string>>)(() => form.Name));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(15, "\n        ");
                __builder2.OpenElement(16, "label");
                __builder2.AddMarkupContent(17, "Wartość\n            ");
                __builder2.OpenComponent<RadzenPassword>(18);
                __builder2.AddComponentParameter(19, "Name", "Value");
                __builder2.AddComponentParameter(20, "Placeholder", "Wpisz wartość sekretu");
                __builder2.AddComponentParameter(21, "Style", "width:100%");
                __builder2.AddComponentParameter(22, "Value", form.Value);
                __builder2.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, RuntimeHelpers.CreateInferredEventCallback(this, (Action<string>)(__value => form.Value = __value), form.Value)));
                __builder2.AddComponentParameter(24, "ValueExpression", (Expression<Func<string>>)(() => form.Value));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                // Error is assigned only in Save's catch block, so the alert appears after a
                // failed save and stays while the dialog is open.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    __builder2.OpenComponent<RadzenAlert>(25);
                    __builder2.AddComponentParameter(26, "AlertStyle", AlertStyle.Danger);
                    __builder2.AddAttribute(27, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(28, error);
                    }
                    ));
                    __builder2.CloseComponent();
                }
                __builder2.OpenElement(29, "div");
                __builder2.AddAttribute(30, "class", "dialog-actions");
                __builder2.OpenComponent<RadzenButton>(31);
                __builder2.AddComponentParameter(32, "Text", "Anuluj");
                __builder2.AddComponentParameter(33, "ButtonStyle", ButtonStyle.Secondary);
                // Closes with no result, while a save passes the name, so the caller can tell a
                // cancel from a save.
                __builder2.AddComponentParameter(34, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, (Action)(() => DialogService.Close())));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(35, "\n            ");
                __builder2.OpenComponent<RadzenButton>(36);
                __builder2.AddComponentParameter(37, "Text", "Zapisz sekret");
                __builder2.AddComponentParameter(38, "ButtonType", ButtonType.Submit);
                // Example: Name "R2_PASSWORD" with Value "   " keeps the button disabled, because
                // whitespace-only text counts as blank.
                __builder2.AddComponentParameter(39, "Disabled", string.IsNullOrWhiteSpace(form.Name) || string.IsNullOrWhiteSpace(form.Value));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            });
        }));
        __builder.CloseComponent();
    }

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private ISecretStore SecretStore { get; set; } = null!;

    /// <summary>
    /// One readonly instance is shared by the form's Data, the input bindings and Save, so the
    /// edited values and the saved values are the same object.
    /// </summary>
    private readonly SecretForm form = new();

    private string? error;

    private void Save(SecretForm submitted)
    {
        try
        {
            // Only ArgumentException is caught; any other exception from Set leaves the dialog
            // open and propagates out of the submit handler.
            SecretStore.Set(form.Name, form.Value);
            // Close runs only after Set returns, so the name handed back to the caller refers to a
            // secret that was stored.
            DialogService.Close(form.Name);
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
        }
    }

    public SecretDialog() { }

    private sealed class SecretForm
    {
        /// <summary>
        /// Empty-string defaults keep the Disabled check and the text bindings off null from the
        /// first render.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }
}
