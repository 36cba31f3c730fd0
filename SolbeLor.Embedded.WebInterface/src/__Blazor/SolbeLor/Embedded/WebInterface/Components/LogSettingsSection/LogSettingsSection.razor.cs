/*
 * Provides static helpers that open Select and SelectItem components with TValue inferred from the
 * arguments passed in, so callers need not spell out the generic type. Each helper opens the
 * component, adds the parameters under the sequence numbers the caller supplies, and closes it.
 */
namespace __Blazor.SolbeLor.Embedded.WebInterface.Components.LogSettingsSection
{
    #pragma warning disable 1591

    internal static class TypeInference
    {
        public static void CreateSelect_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg2, int __seq3, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg3, int __seq4, global::Microsoft.AspNetCore.Components.RenderFragment __arg4)
        {
        __builder.OpenComponent<global::Blazorise.Select<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "Class", (object)__arg0);
        // SelectedValue, SelectedValueChanged and SelectedValueExpression together form a two-way
        // binding. The changed callback receives the newly chosen TValue.
        __builder.AddComponentParameter(__seq1, "SelectedValue", (object)__arg1);
        __builder.AddComponentParameter(__seq2, "SelectedValueChanged", (object)__arg2);
        __builder.AddComponentParameter(__seq3, "SelectedValueExpression", (object)__arg3);
        __builder.AddComponentParameter(__seq4, "ChildContent", (object)__arg4);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Returns each argument through an out parameter unchanged. A caller can evaluate the
        /// values once, bind TValue from them, and pass the same values to CreateSelect_0.
        /// </summary>
        public static void CreateSelect_0_CaptureParameters<TValue>(global::System.String __arg0, out global::System.String __arg0_out, TValue __arg1, out TValue __arg1_out, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg2, out global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg2_out, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg3, out global::System.Linq.Expressions.Expression<global::System.Func<TValue>> __arg3_out)
        {
        __arg0_out = __arg0;
        __arg1_out = __arg1;
        __arg2_out = __arg2;
        __arg3_out = __arg3;
        }
        public static void CreateSelectItem_1<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Object __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.RenderFragment __arg2, int __seq3, global::System.Object __arg3)
        {
        __builder.OpenComponent<global::Blazorise.SelectItem<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "id", __arg0);
        __builder.AddComponentParameter(__seq1, "Value", (object)__arg1);
        __builder.AddComponentParameter(__seq2, "ChildContent", (object)__arg2);
        // The key lets the renderer match each item to its previous instance when the list of
        // items changes, instead of matching by position.
        __builder.SetKey(__arg3);
        __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
