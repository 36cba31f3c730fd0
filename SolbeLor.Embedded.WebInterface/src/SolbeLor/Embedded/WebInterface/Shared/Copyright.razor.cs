namespace SolbeLor.Embedded.WebInterface.Shared
{
    #pragma warning disable 1591
    public class Copyright : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// If the build date resource cannot be parsed, this falls back to the current year so the
        /// footer still renders.
        /// </summary>
        private int BuildDateYear
        {
            get
            {
                try
                {
                    return DateTime.Parse(Properties.Resources.BuildDate).Year;
                }
                catch (Exception)
                {
                    return DateTime.Now.Year;
                }
            }
        }

        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "id", 
Id
            );
            __builder.AddAttribute(2, "class", "text-muted");
if (BuildDateYear == DateTime.Parse(Properties.Resources.ReleaseDate).Year)
{
    __builder.AddContent(3, string.Format(SolbeLor.Embedded.ResourceLibrary.Authentication.Copyright, DateTime.Parse(Properties.Resources.ReleaseDate).Year));
}
else
{
    __builder.AddContent(4, string.Format(SolbeLor.Embedded.ResourceLibrary.Authentication.Copyright, $"{DateTime.Parse(Properties.Resources.ReleaseDate).Year} - {BuildDateYear}"));
}
            __builder.CloseElement();
        }
        [global::Microsoft.AspNetCore.Components.ParameterAttribute] public string Id { get; set; } = string.Empty;
    }
}
#pragma warning restore 1591
