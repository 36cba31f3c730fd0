// Stand-in for Blazorise (not to be used: paid licence): the parameters every component takes.
using Microsoft.AspNetCore.Components;

namespace Blazorise;

/// <summary>
/// Base of the components: a CSS class, the child content and every other attribute (id, class,
/// onchange, hidden, ...), which is passed on to the rendered element.
/// </summary>
public abstract class BaseComponent : ComponentBase
{
    [Parameter] public string? Class { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? Attributes { get; set; }

    /// <summary>Joins CSS classes, leaving out empty ones.</summary>
    protected static string Css(params string?[] classes) => string.Join(' ', classes.Where(c => !string.IsNullOrWhiteSpace(c)));
}
