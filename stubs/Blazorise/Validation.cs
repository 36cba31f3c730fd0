// Stand-in for Blazorise (not to be used: paid licence): validates the one field of its input
// component with the field's validation attributes.
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise;

/// <summary>
/// Wraps one input component (TextEdit, MemoEdit, NumericEdit, Select). The input hands over the
/// expression of the field it is bound to; on each change of the input, and on
/// Validations.ValidateAll, the field's property is validated with its ValidationAttributes, the
/// object that holds the property being the ObjectInstance (attributes that look at other
/// properties need it). The input and a ValidationError inside it show the result.
/// </summary>
public class Validation : ComponentBase, IDisposable
{
    private LambdaExpression? fieldExpression;

    [CascadingParameter] public Validations? ParentValidations { get; set; }

    [Parameter] public ValidationStatus Status { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The messages of the last validation; empty while valid.</summary>
    public IReadOnlyList<string> Messages { get; private set; } = [];

    protected override void OnInitialized() => ParentValidations?.Add(this);

    public void Dispose() => ParentValidations?.Remove(this);

    /// <summary>Called by the input with the expression of its bound field.</summary>
    internal void InitializeInput(LambdaExpression? expression) => fieldExpression = expression;

    /// <summary>Called by the input after its value changed.</summary>
    internal void InputChanged() => Validate();

    /// <summary>Validates the field; true when valid or when the field has no validation attributes.</summary>
    public bool Validate()
    {
        var results = new List<ValidationResult>();
        var body = fieldExpression?.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : fieldExpression?.Body;
        if (body is MemberExpression { Member: PropertyInfo property, Expression: not null } member)
        {
            var owner = Expression.Lambda(member.Expression).Compile().DynamicInvoke();
            if (owner is not null)
            {
                Validator.TryValidateProperty(property.GetValue(owner), new ValidationContext(owner) { MemberName = property.Name }, results);
            }
        }

        Messages = results.Select(result => result.ErrorMessage ?? string.Empty).ToList();
        Status = Messages.Count == 0 ? ValidationStatus.Success : ValidationStatus.Error;
        _ = InvokeAsync(StateHasChanged);
        return Status != ValidationStatus.Error;
    }

    public void Clear()
    {
        Messages = [];
        Status = ValidationStatus.None;
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<Validation>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "ChildContent", ChildContent);
        builder.CloseComponent();
    }
}
