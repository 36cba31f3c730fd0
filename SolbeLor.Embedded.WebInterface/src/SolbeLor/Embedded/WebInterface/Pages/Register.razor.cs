/*
 * Blazor page, with a hand-built render tree, where the user sets a new password. OnInitialized
 * snapshots the login flags from the shared settings, subscribes to their change events and
 * computes the button colors. The render tree then draws the inputs, asking for the current
 * password only when this is not a first login and login is required. Enter in any input, or the
 * button, runs SavePassword. SavePassword checks for empty input, password strength, matching
 * confirmation and the stored hash, in that order. It then stores a new hash, writes the settings
 * file and hands the credentials to a JavaScript form post; Dispose removes the event
 * subscription.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Blazorise;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.JSInterop;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Embedded.WebInterface.Shared;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.WebInterface.Pages
{
    /// <summary>
    /// The page is reachable at /register only when the "CheckLogin" authorization policy succeeds.
    /// </summary>
    [Authorize(Policy = "CheckLogin")]
    [Route("/register")]
    public class Register : ComponentBase, IDisposable
    {
        /// <summary>
        /// Creates the hash that SavePassword stores and checks the current password against the
        /// stored hash, always with "admin" as the user argument.
        /// </summary>
        private readonly PasswordHasher<string> passwordHasher = new();
        /// <summary>
        /// Snapshot taken once in OnInitialized and read only by BuildRenderTree; SavePassword and
        /// OnAfterRenderAsync read the live settings instead.
        /// </summary>
        private bool IsLoginRequired { get; set; }
        private bool IsFirstLogin { get; set; }

        /// <summary>
        /// Updated on every keystroke by the oninput binders in BuildRenderTree, so SavePassword
        /// always sees what is currently typed.
        /// </summary>
        private string Password { get; set; } = string.Empty;

        /// <summary>
        /// Filled by AddElementReferenceCapture during rendering; it is captured only while the
        /// current-password input is rendered.
        /// </summary>
        private ElementReference PasswordTextInputCurrent { get; set; }
        private ElementReference PasswordTextInput { get; set; }
        private string PasswordConfirm { get; set; } = string.Empty;

        private string PasswordCurrent { get; set; } = string.Empty;

        /// <summary>
        /// These four CSS color strings are recomputed by SetColors and written into the inline
        /// style block as custom properties.
        /// </summary>
        private string BackgroundColor { get; set; }
        private string BackgroundTextColor { get; set; }
        private string HoverColor { get; set; }
        private string HoverTextColor { get; set; }

        /// <summary>
        /// The injected services are used only after injection, from OnInitialized onward; none of
        /// them are available in the constructor.
        /// </summary>
        [Inject] private OverlayService OverlayService { get; set; }
        [Inject] private INotificationService NotificationService { get; set; }
        [Inject] private SettingsService SettingsService { get; set; }
        [Inject] private IJSRuntime JsRuntimeService { get; set; }

        public void Dispose()
        {
            // Standard dispose pattern: the managed cleanup runs with disposing true, and
            // finalization is suppressed because nothing is left for a finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override void OnInitialized()
        {
            // Only these two flags are copied; a later change to them reaches the render tree only
            // through PropertyChanged, which does not re-copy them.
            IsLoginRequired = SettingsService.CurrentSettings.UserConfiguration.IsLoginRequired;
            IsFirstLogin = SettingsService.CurrentSettings.UserConfiguration.IsFirstLogin;
            // The settings object outlives the page, so this handler must be removed in Dispose,
            // or it would keep calling StateHasChanged on a discarded component.
            SettingsService.CurrentSettings.PropertyChanged += CurrentSettings_PropertyChanged;
            SetColors();
            Log.Write(() => string.Format(Configuration._ComponentInitialized, "Register"), "WebInterface");
        }

        protected virtual void Dispose(bool disposing)
        {
            Log.Write(() => string.Format(Configuration._ComponentDisposed, "Register"), "WebInterface");
            if (disposing)
            {
                // The unsubscribe runs only on the disposing path; the log line above runs on both
                // paths.
                SettingsService.CurrentSettings.PropertyChanged -= CurrentSettings_PropertyChanged;
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Element references exist only after the first render has reached the browser, so
            // focusing here rather than in OnInitialized is required.
            if (firstRender)
            {
                OverlayService.Overlay = "none";

                //Set the focus to the password box
                if (SettingsService.CurrentSettings.UserConfiguration.IsFirstLogin ||
                    !SettingsService.CurrentSettings.UserConfiguration.IsLoginRequired)
                {
                    await PasswordTextInput.FocusAsync().ConfigureAwait(false);
                }
                else
                {
                    await PasswordTextInputCurrent.FocusAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        ///     Validates Plain Text Password on matching password pattern
        ///     where password must consists following
        ///     1. An Upper Case Character
        ///     2. A Lower Case Character
        ///     3. A Numeric Character
        ///     4. A Special Character
        ///     5.Length must be betweend 8 to 15 characters
        /// </summary>
        /// <param name="password">Password as string to be validated</param>
        /// <param name="errorMessage">Return string as error message, returns EmptyString if validation succeeds</param>
        /// <returns>Returns TRUE if password patterns are correct.</returns>
        private static bool ValidatePassword(string password, out string errorMessage)
        {
            // Each check looks for at least one match anywhere in the string, except the length
            // pattern, which is anchored and so counts every character.
            Regex hasNumber = new("[0-9]+");
            Regex hasUpper = new("[A-Z]+");
            // Anchored with ^ and $, so it requires 8 to 15 characters in total; "." does not
            // match a newline, so a password holding one fails here.
            Regex passwordLength = new("^.{8,15}$");
            Regex hasLowerStr = new("[a-z]+");
            // The trailing "-" is literal because it ends the character class; letters, digits,
            // spaces and characters such as quotes or tildes do not count as special.
            Regex hasSpecialChar = new("[!@#$%^&*()_+=\\[{\\]};:<>|./?,-]");
            // The checks run in a fixed order and the first failure decides the message: "abc"
            // reports the missing upper case letter, not the short length, and "Abcdefg1!" passes
            // all five.
            if (!hasLowerStr.IsMatch(password))
            {
                errorMessage = Authentication.PasswordValidationLowerCase;
                return false;
            }

            if (!hasUpper.IsMatch(password))
            {
                errorMessage = Authentication.PasswordValidationUpperCase;
                return false;
            }

            if (!passwordLength.IsMatch(password))
            {
                // The bounds 8 and 15 are passed separately into the message and must be kept in
                // line with the length pattern above.
                errorMessage = string.Format(Authentication.PasswordValidationLength, 8, 15);
                return false;
            }

            if (!hasNumber.IsMatch(password))
            {
                errorMessage = Authentication.PasswordValidationNumeric;
                return false;
            }

            if (!hasSpecialChar.IsMatch(password))
            {
                errorMessage = Authentication.PasswordValidationSpecialCharacter;
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        private void SavePassword()
        {
            // Whitespace-only input is rejected here with its own message before the strength
            // rules run; the strength and mismatch branches differ in logging, since a strength
            // failure is only shown, not logged.
            if (string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(PasswordConfirm))
            {
                NotificationService.Warning(Authentication.LoginPasswordEmptyError,
                    Authentication.PasswordValidation);
                Log.Write(() => Authentication.LoginPasswordEmptyError, "WebInterface", LogLevel.Warning);
                return;
            }

            if (!ValidatePassword(Password, out var errorMessage))
            {
                NotificationService.Warning(errorMessage, Authentication.PasswordValidation);
                return;
            }

            // Ordinal, case-sensitive comparison, so "Abc1!xyz" and "abc1!XYZ" count as different
            // passwords.
            if (!Password.Equals(PasswordConfirm))
            {
                NotificationService.Warning(Authentication.LoginPasswordConfirmError,
                    Authentication.PasswordValidation);
                Log.Write(() => Authentication.LoginPasswordConfirmError, "WebInterface", LogLevel.Warning);
                return;
            }

            // The current password is checked only when the current-password input was shown. Only
            // Failed rejects it, so SuccessRehashNeeded is accepted like Success.
            if (!SettingsService.CurrentSettings.UserConfiguration.IsFirstLogin &&
                SettingsService.CurrentSettings.UserConfiguration.IsLoginRequired &&
                passwordHasher.VerifyHashedPassword("admin", SettingsService.CurrentSettings.UserConfiguration.Password,
                    PasswordCurrent) == PasswordVerificationResult.Failed)
            {
                NotificationService.Warning(Authentication.LoginPasswordCurrentError,
                    Authentication.PasswordValidation);
                Log.Write(() => Authentication.LoginPasswordCurrentError, "WebInterface", LogLevel.Warning);
                return;
            }

            // Replaces the whole user configuration object with a new one holding a fresh salted
            // hash of the new password; the plain password itself is not stored in the settings.
            SettingsService.CurrentSettings.UserConfiguration = new UserConfiguration(false, "admin",
                passwordHasher.HashPassword("admin", Password), true);
            // The new hash is written to the settings file before the login post starts.
            SettingsService.SaveSettingsToFile();
            Log.Write(() => string.Format(Configuration.ActionSuccess, Authentication.ChangePassword), "WebInterface",
                LogLevel.Info);

            // Posted as a form, so the password stays out of the address, the history and the logs.
            JsRuntimeService.InvokeVoidAsync("PostLoginForm", "admin", Password, false).ConfigureAwait(false);
        }

        private void CurrentSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs on any settings property change, not only color changes, and recomputes all
            // four colors each time.
            SetColors();
            // The event can be raised outside the renderer's context, so StateHasChanged is
            // marshalled through InvokeAsync rather than called directly.
            InvokeAsync(StateHasChanged).ConfigureAwait(false);
        }

        private void SetColors()
        {
            // With colored buttons enabled, the configured status LED color is used; otherwise the
            // default LED color is used, so the buttons never depend on an unset custom color.
            var backgroundColor = SettingsService.CurrentSettings.LedConfiguration.UseColoredButtons
                ? ColorTranslator.FromHtml(SettingsService.CurrentSettings.LedConfiguration.StatusLedColor)
                : ColorTranslator.FromHtml(DefaultSettingsDefinition.LedSettingsStatusLedColor);
            BackgroundColor = backgroundColor.ToHtml();
            BackgroundTextColor = backgroundColor.ContrastColor().ToHtml();
            HoverColor = backgroundColor.HoverColor().ToHtml();
            // The hover text contrasts with the hover color, not with the base background, so both
            // color pairs stay readable.
            HoverTextColor = backgroundColor.HoverColor().ContrastColor().ToHtml();
        }

        private void OnPasswordKeyPress(KeyboardEventArgs e)
        {
            // All three password inputs share this handler, so Enter in any of them submits the
            // whole form.
            if (e.Key == Keys.Enter)
            {
                SavePassword();
            }
        }

        /// <summary>
        /// The sequence numbers are fixed per source position so the renderer can diff frames; the
        /// conditional blocks keep their own number ranges, which must not be renumbered when they
        /// are hidden.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<link rel=\"stylesheet\" href=\"css/login.css\">\n\n");
            // Emits the four computed colors as CSS custom properties on the app element; a later
            // re-render after PropertyChanged updates them in place.
            builder.OpenElement(1, "style");
            builder.AddAttribute(2, "type", "text/css");
            builder.AddMarkupContent(3, "\n    app\n    {\n        --buttonBackgroundColor: ");
            builder.AddContent(4, BackgroundColor);
            builder.AddMarkupContent(5, ";\n        --buttonTextColor: ");
            builder.AddContent(6, BackgroundTextColor);
            builder.AddMarkupContent(7, ";\n        --buttonHoverColor: ");
            builder.AddContent(8, HoverColor);
            builder.AddMarkupContent(9, ";\n        --buttonHoverTextColor: ");
            builder.AddContent(10, HoverTextColor);
            builder.AddMarkupContent(11, ";\n    }\n");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n\n\n");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "text-center");

            builder.OpenElement(15, "img");
            builder.AddAttribute(16, "id", "registerSolbeLorImage");
            builder.AddAttribute(17, "class", "mb-4 logoImage");
            builder.AddAttribute(18, "src", Configuration.LogoPath);
            builder.AddAttribute(19, "alt", "SolbeLor Logo");
            builder.CloseElement();

            // The dismissible notice is shown only when the snapshot says this is the first login.
            if (IsFirstLogin)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "alert alert-primary alert-dismissible fade show");
                builder.AddAttribute(22, "role", "alert");
                builder.OpenElement(23, "strong");
                builder.AddContent(24, Configuration.Status);
                builder.CloseElement();
                builder.AddContent(25, " ");
                builder.AddContent(26, Authentication.ChangePasswordMessage);
                builder.AddMarkupContent(27,
                    "\n            <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"alert\" aria-label=\"Close\"></button>");
                builder.CloseElement();
            }

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "form-signin");
            builder.AddAttribute(30, "style", "flex-flow: column nowrap; justify-content: center;");

            builder.OpenElement(31, "h1");
            builder.AddAttribute(32, "id", "register");
            builder.AddAttribute(33, "class", "h3 mb-3 font-weight-normal");
            builder.AddContent(34, Authentication.ChangePassword);
            builder.CloseElement();

            // Must match the check in SavePassword and the focus choice in OnAfterRenderAsync, or
            // a current password could be required without an input to type it into.
            if (!IsFirstLogin && IsLoginRequired)
            {
                builder.OpenElement(35, "label");
                builder.AddAttribute(36, "id", "registerPasswordCurrentInputLabel");
                builder.AddAttribute(37, "for", "registerPasswordCurrentInput");
                builder.AddAttribute(38, "class", "visually-hidden");
                builder.AddContent(39, Authentication.OldPassword);
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n            ");
                builder.OpenElement(41, "input");
                builder.AddAttribute(42, "type", "password");
                builder.AddAttribute(43, "id", "registerPasswordCurrentInput");
                builder.AddAttribute(44, "class", "form-control passwordInput");
                builder.AddAttribute(45, "placeholder", "Current Password");
                builder.AddAttribute(46, "required", "");
                builder.AddAttribute(47, "onkeypress",
                    EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPasswordKeyPress));
                // value, an oninput binder and SetUpdatesAttributeName together form two-way
                // binding, so the field updates on each keystroke instead of only on change.
                builder.AddAttribute(48, "value", BindConverter.FormatValue(PasswordCurrent));
                builder.AddAttribute(49, "oninput",
                    EventCallback.Factory.CreateBinder(this, value => PasswordCurrent = value, PasswordCurrent));
                builder.SetUpdatesAttributeName("value");
                // Captures the element so OnAfterRenderAsync can focus it.
                builder.AddElementReferenceCapture(50, reference => PasswordTextInputCurrent = reference);
                builder.CloseElement();
            }

            builder.OpenElement(51, "label");
            builder.AddAttribute(52, "id", "registerPasswordInputLabel");
            builder.AddAttribute(53, "for", "registerPasswordInput");
            builder.AddAttribute(54, "class", "visually-hidden");
            builder.AddContent(55, Authentication.NewPassword);
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n        ");
            builder.OpenElement(57, "input");
            builder.AddAttribute(58, "type", "password");
            builder.AddAttribute(59, "id", "registerPasswordInput");
            builder.AddAttribute(60, "class", "form-control passwordInput");
            builder.AddAttribute(61, "placeholder", "Password");
            builder.AddAttribute(62, "required", "");
            builder.AddAttribute(63, "onkeypress",
                EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPasswordKeyPress));
            builder.AddAttribute(64, "value", BindConverter.FormatValue(Password));
            builder.AddAttribute(65, "oninput",
                EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
            builder.SetUpdatesAttributeName("value");
            // Capture used to focus this input on first render when the current-password input is
            // absent.
            builder.AddElementReferenceCapture(66, reference => PasswordTextInput = reference);
            builder.CloseElement();

            builder.AddMarkupContent(67, "\n        ");
            builder.OpenElement(68, "label");
            builder.AddAttribute(69, "id", "registerPasswordConfirmInputLabel");
            builder.AddAttribute(70, "for", "registerPasswordConfirmInput");
            builder.AddAttribute(71, "class", "visually-hidden");
            builder.AddContent(72, Authentication.ConfirmNewPassword);
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n        ");
            builder.OpenElement(74, "input");
            builder.AddAttribute(75, "type", "password");
            builder.AddAttribute(76, "id", "registerPasswordConfirmInput");
            builder.AddAttribute(77, "class", "form-control passwordInput");
            builder.AddAttribute(78, "placeholder", "Confirm Password");
            builder.AddAttribute(79, "required", "");
            builder.AddAttribute(80, "onkeypress",
                EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPasswordKeyPress));
            // Unlike the other two inputs, the confirmation input captures no element reference,
            // because it never receives initial focus.
            builder.AddAttribute(81, "value", BindConverter.FormatValue(PasswordConfirm));
            builder.AddAttribute(82, "oninput",
                EventCallback.Factory.CreateBinder(this, value => PasswordConfirm = value, PasswordConfirm));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.AddMarkupContent(83, "\n        ");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "id", "registerPasswordSaveButton");
            builder.AddAttribute(86, "class", "btn btn-custom btn-lg btn-block");
            // The click passes its mouse arguments to a callback that ignores them, so the button
            // and the Enter key run the same SavePassword path.
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePassword));
            builder.AddContent(88, Authentication.SavePassword);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(89, "\n    ");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "mt-5 mb-3");
            builder.OpenComponent<Copyright>(92);
            builder.AddComponentParameter(93, "Id", "registerCopyrightText");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
