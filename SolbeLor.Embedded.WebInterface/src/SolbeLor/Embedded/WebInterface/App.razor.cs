/*
 * Sets up the app's root: a router that looks for routable components in this assembly and renders
 * each matched page through an authorization-aware view, using MainLayout as the default layout.
 * Users who fail a page's authorization get the RedirectToLogin component instead of the page.
 * Addresses that match no page show a short message, and a notification provider is rendered next
 * to the router.
 */
namespace SolbeLor.Embedded.WebInterface
{
    #pragma warning disable 1591
    public class App : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The Router matches the current address against the routable components of this
            // assembly. Found and NotFound below are the two outcomes it can render.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
            __builder.AddComponentParameter(1, "AppAssembly", 
typeof(App).Assembly
            );
            __builder.AddAttribute(2, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) => {
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(3);
                __builder2.AddComponentParameter(4, "RouteData", 
routeData
                );
                __builder2.AddComponentParameter(5, "DefaultLayout", 
typeof(Shared.MainLayout)
                );
                // A user who fails the page's authorization rules gets the RedirectToLogin
                // component instead of the page content.
                __builder2.AddAttribute(6, "NotAuthorized", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder3) => {
                    __builder3.OpenComponent<global::SolbeLor.Embedded.WebInterface.Helper.RedirectToLogin>(7);
                    __builder3.CloseComponent();
                }
                ));
                // This text is shown only while the authentication state is still being worked
                // out, before the page or NotAuthorized is chosen.
                __builder2.AddAttribute(8, "Authorizing", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(9, "<p>Logged in!</p>");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(10, "NotFound", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.CascadingAuthenticationState>(11);
                __builder2.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(13, "<p>Sorry, there\'s nothing at this address 🤯...</p>");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(14, "\n\n");
            // It is placed outside the router, so it is rendered on every page no matter which
            // route matched.
            __builder.OpenComponent<global::Blazorise.Components.NotificationProvider>(15);
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
