/*
 * Renders the page header: a top row of password-protection controls and a heading row showing
 * HeadingText. The controls read the login flag from SettingsService on every render. With
 * protection off there is one enable button, which only navigates to the register page. With
 * protection on there are change-password, disable and logout controls. Disable opens a
 * confirm/cancel prompt, and only Confirm clears the flag and password, saves the settings and
 * reloads the config page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SolbeLor.Embedded.WebInterface.Helper;

using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.WebInterface.Shared
{
    public class Header : ComponentBase, IDisposable
    {
        [Inject]
        IUpdateService UpdateService { get; set; } = null!;

        [Inject]
        NavigationManager NavigationManager { get; set; } = null!;

        [Parameter]
        public string HeadingText { get; set; } = string.Empty;

        [Inject]
        SettingsService SettingsService { get; set; } = null!;

        /// <summary>
        /// Copied from the settings in OnInitialized and used only for log output. Rendering reads
        /// the settings directly.
        /// </summary>
        private bool IsLoginRequired { get; set; } = false;

        private CancellationTokenSource taskController = new CancellationTokenSource();
        /// <summary>
        /// When true, the row shows the confirm/cancel prompt instead of the normal controls. Only
        /// the disable and cancel buttons change it.
        /// </summary>
        private bool disablePasswordProtection = false;

        /// <summary>
        /// Initialisierungsfunktion
        /// </summary>
        protected override void OnInitialized()
        {
            Log.Write(() => string.Format(ResourceLibrary.Configuration._ComponentInitialized, "Header"), "WebInterface", LogLevel.Debug, this);
            IsLoginRequired = SettingsService.CurrentSettings.UserConfiguration.IsLoginRequired;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose Ressoucen
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the managed token source is released, so a call with disposing set to false
            // does nothing.
            if (!disposing)
            {
                return;
            }

            Log.Write(() => string.Format(ResourceLibrary.Configuration._ComponentDisposed, "Header"), "WebInterface", LogLevel.Debug, this);
            // Cancel must come before Dispose, because cancelling a token source that is already
            // disposed throws.
            taskController.Cancel();
            taskController.Dispose();
        }

        /// <summary>
        /// This changes no settings itself. It only navigates to the register page.
        /// </summary>
        private void EnableIsLoginRequired()
        {
            Log.Write(() => "IsLoginRequired = " + IsLoginRequired, "WebInterface", LogLevel.Debug, this);
            NavigationManager.NavigateTo("/register");
        }

        /// <summary>
        /// Turns protection off by clearing the flag and the stored password, writing the settings
        /// to file, and then reloading the config page.
        /// </summary>
        private void DisableIsLoginRequired()
        {
            SettingsService.CurrentSettings.UserConfiguration.IsLoginRequired = false;
            SettingsService.CurrentSettings.UserConfiguration.Password = string.Empty;
            SettingsService.SaveSettingsToFile();
            // Queues a re-render on the component's dispatcher. The forced navigation that follows
            // reloads the page anyway.
            InvokeAsync(StateHasChanged);
            Log.Write(() => "IsLoginRequired = " + IsLoginRequired, "WebInterface", LogLevel.Debug, this);
            // forceLoad true makes the browser load /config afresh instead of routing within the
            // running app, so every component is rebuilt from the saved settings.
            NavigationManager.NavigateTo("/config", true);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col right-side-align normal-div");

            // The branches use separate sequence numbers so the renderer can tell them apart when
            // it diffs. They give three states: protection off; protection on; and protection on
            // with the disable prompt open.
            if (SettingsService.CurrentSettings.UserConfiguration.IsLoginRequired)
            {
                if (!disablePasswordProtection)
                {
                    builder.OpenElement(4, "a");
                    builder.AddAttribute(5, "id", "headerChangePasswordLink");
                    builder.AddAttribute(6, "class", "btn btn-link hover-btns link-custom");
                    builder.AddAttribute(7, "href", "/register");
                    builder.AddMarkupContent(8, "<span class=\"las la-key\" data-inline=\"false\"></span>\n\t\t\t\t\t");
                    builder.AddContent(9, ResourceLibrary.Authentication.ChangePassword);
                    builder.CloseElement();

                    builder.OpenElement(10, "button");
                    builder.AddAttribute(11, "id", "headerDisablePasswordProtectionLink");
                    builder.AddAttribute(12, "class", "btn btn-link-gray hover-btns link-custom");
                    // This only sets the local flag. An EventCallback created with this component
                    // as receiver re-renders it afterwards, so the prompt appears.
                    builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { disablePasswordProtection = true; }));
                    builder.AddMarkupContent(14, "<span class=\"las la-lock-open\" data-inline=\"false\"></span>\n\t\t\t\t\t");
                    builder.AddContent(15, ResourceLibrary.Configuration.DisablePasswordProtection);
                    builder.CloseElement();
                    builder.AddMarkupContent(16, "\n\t\t\t\t");

                    builder.OpenElement(17, "a");
                    builder.AddAttribute(18, "id", "headerLogoutLink");
                    builder.AddAttribute(19, "class", "btn btn-link text-danger hover-btns link-custom");
                    builder.AddAttribute(20, "href", "/logout?returnUrl=/");
                    builder.AddMarkupContent(21, "<span class=\"las la-sign-out-alt\" data-inline=\"false\"></span>\n\t\t\t\t\t");
                    builder.AddContent(22, ResourceLibrary.Authentication.Logout);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, "class", "panel-sub-head");
                    // The demand text is formatted with the friendly name of a fixed device type.
                    builder.AddContent(25, string.Format(ResourceLibrary.Configuration.DisablePasswordProtectionDemand, DeviceType.Bode500.GetFriendlyName()));
                    builder.CloseElement();
                    builder.AddMarkupContent(26, "\n\t\t\t\t");

                    builder.OpenElement(27, "button");
                    builder.AddAttribute(28, "id", "disablePasswordProtectionConfirmButton");
                    builder.AddAttribute(29, "class", "btn btn-danger");
                    // Confirm is the only control in this header that actually writes changed
                    // settings.
                    builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DisableIsLoginRequired));
                    builder.AddContent(31, ResourceLibrary.Configuration.Confirm);
                    builder.CloseElement();
                    builder.AddMarkupContent(32, "\n\t\t\t\t");

                    builder.OpenElement(33, "button");
                    builder.AddAttribute(34, "id", "disablePasswordProtectionCancelButton");
                    builder.AddAttribute(35, "class", "btn btn-secondary");
                    builder.AddAttribute(36, "style", "margin-left: 10px;");
                    // Cancel only closes the prompt. The settings stay unchanged.
                    builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { disablePasswordProtection = false; }));
                    builder.AddContent(38, ResourceLibrary.Configuration.Cancel);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "id", "headerEnablePasswordProtectionLink");
                builder.AddAttribute(41, "class", "btn btn-link-gray hover-btns link-custom");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnableIsLoginRequired));
                builder.AddMarkupContent(43, "<span class=\"las la-lock\" data-inline=\"false\"></span>\n\t\t\t\t");
                builder.AddContent(44, ResourceLibrary.Configuration.EnablePasswordProtection);
                builder.CloseElement();
            }

            builder.CloseElement();
            // The horizontal rule sits inside the outer row, after the controls column, and
            // separates the controls from the heading row.
            builder.AddMarkupContent(45, "\n\t<hr>");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n\n\n\n");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "row");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "col normal-div");
            builder.OpenElement(51, "h3");
            builder.AddAttribute(52, "id", "headerWelcomHeadingText");
            // HeadingText is set by the parent component. It defaults to empty, which gives an
            // empty h3.
            builder.AddContent(53, HeadingText);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
