// Stand-in for Blazorise (not to be used: paid licence): an h1 to h6 element.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise;

public class Heading : BaseComponent
{
    [Parameter] public HeadingSize Size { get; set; } = HeadingSize.Is3;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h" + (int)Size);
        builder.AddAttribute(1, "class", Class);
        builder.AddMultipleAttributes(2, Attributes);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}
