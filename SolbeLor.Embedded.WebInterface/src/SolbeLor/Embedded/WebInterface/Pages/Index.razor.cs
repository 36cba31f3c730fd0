using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using LogLevel = SolbeLor.Tools.Common.Logging.LogLevel;

namespace SolbeLor.Embedded.WebInterface.Pages
{
	/// <summary>
	/// The class providing functionality for the <see cref="Index"/> page
	/// </summary>
	[Route("/")]
	public partial class Index : IDisposable
	{
		#region Public Methods

		/// <inheritdoc cref="IDisposable"/>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <inheritdoc cref="ComponentBase"/>
		protected override async Task OnInitializedAsync()
		{
			loginStatusMessage = RedirectToLogin.RedirectMessage;
			RedirectToLogin.RedirectMessage = null;

			UserConfiguration userSettingsConfiguration = SettingsService.CurrentSettings.UserConfiguration;

			if (userSettingsConfiguration is not { IsFirstLogin: true, IsLoginRequired: true })
			{
				//Get SignIn Status
				await GetClaimsPrincipalDataAsync()
					.ConfigureAwait(false);
			}

			SettingsService.CurrentSettings.PropertyChanged += CurrentSettings_PropertyChanged;
			SetColors();

			Log.Write(() => string.Format(Configuration._ComponentInitialized, nameof(Index)), "WebInterface", LogLevel.Debug, this, method: nameof(OnInitializedAsync));
		}

		#endregion Public Methods

		#region Protected Methods

		/// <inheritdoc cref="ComponentBase"/>
		protected virtual void Dispose(bool disposing)
		{
			Log.Write(() => string.Format(Configuration._ComponentDisposed, nameof(Index)), "WebInterface", LogLevel.Debug, this, method: nameof(Dispose));

			if (disposing)
			{
				SettingsService.CurrentSettings.PropertyChanged -= CurrentSettings_PropertyChanged;
			}
		}

		/// <inheritdoc cref="ComponentBase"/>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			// The password input is rendered only while a login is required.
			if (firstRender && SettingsService.CurrentSettings.UserConfiguration.IsLoginRequired)
			{
				OverlayService.Overlay = "none";
				await PasswordTextInput.FocusAsync().ConfigureAwait(false);
			}
		}

		#endregion Protected Methods

		#region Private Methods

		/// <summary>
		/// Method handling the login request
		/// </summary>
		private void HandleLoginRequest()
		{
			Log.Write(()=>$"{nameof(HandleLoginRequest)}", "WebInterface", LogLevel.Debug, this, method: nameof(HandleLoginRequest));

			// Posted as a form, so the password stays out of the address, the history and the logs.
			JsRuntimeService.InvokeVoidAsync("PostLoginForm", "admin", Password, RememberMe).ConfigureAwait(false);
		}

		/// <summary>
		/// Method that receives the authentication state async and detects the state.
		/// </summary>
		/// <returns>
		/// A <see cref="Task"/>.
		/// </returns>
		private async Task GetClaimsPrincipalDataAsync()
		{
			if (!SettingsService.CurrentSettings.UserConfiguration.IsLoginRequired)
			{
				NavigationManager.NavigateTo("/config", false, false);
			}
			var authState = await AuthenticationStateProviderService.GetAuthenticationStateAsync().ConfigureAwait(false);
			var user = authState.User;

			if (user.Identity != null && user.Identity.IsAuthenticated)
			{
				NavigationManager.NavigateTo("/config", false, false);
			}
			else
			{
				OverlayService.Overlay = "none";
			}

			Log.Write(() => $"IsAuthenticated = {user.Identity is { IsAuthenticated: true }}", "WebInterface", LogLevel.Debug, this, method: nameof(GetClaimsPrincipalDataAsync));
		}

		/// <summary>
		/// Event that gets called when any of the settings gets changed
		/// </summary>
		private void CurrentSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			SetColors();
			InvokeAsync(StateHasChanged).ConfigureAwait(false);
		}

		/// <summary>
		/// Sets the background color & background text color for the component
		/// </summary>
		private void SetColors()
		{
			Color baseColor = SettingsService.CurrentSettings.LedConfiguration.UseColoredButtons
					? ColorTranslator.FromHtml(SettingsService.CurrentSettings.LedConfiguration.StatusLedColor)
					: ColorTranslator.FromHtml(DefaultSettingsDefinition.LedSettingsStatusLedColor);

			BackgroundColor = baseColor.ToHtml();
			BackgroundTextColor = baseColor.ContrastColor().ToHtml();

			HoverColor = baseColor.HoverColor().ToHtml();
			HoverTextColor = baseColor.HoverColor().ContrastColor().ToHtml();
		}

		#endregion Private Methods

		#region Private Properties

		/// <summary>
		/// The <see cref="ElementReference"/> of the <see cref="PasswordTextInput"/>
		/// </summary>
		private ElementReference PasswordTextInput { get; set; }

		/// <summary>
		/// The state of the <see cref="RememberMe"/> setting
		/// </summary>
		private bool RememberMe { get; set; }

		/// <summary>
		/// The <see cref="AuthenticationStateProvider"/> to be used by the page
		/// </summary>
		[Inject]
		private AuthenticationStateProvider AuthenticationStateProviderService { get; set; }

		/// <summary>
		/// The <see cref="OverlayService"/> to be used by the page
		/// </summary>
		[Inject]
		private OverlayService OverlayService { get; set; }

		/// <summary>
		/// The <see cref="NavigationManager"/> used by the component
		/// </summary>
		[Inject]
		private NavigationManager NavigationManager { get; set; }

		/// <summary>
		/// The <see cref="IJSRuntime"/> that posts the login form
		/// </summary>
		[Inject]
		private IJSRuntime JsRuntimeService { get; set; }

		/// <summary>
		/// The <see cref="UpdateService"/> to be used by the page
		/// </summary>
		[Inject]
		private IUpdateService UpdateService { get; set; }

		/// <summary>
		/// The <see cref="Helper.SettingsService"/> to be used by the page
		/// </summary>
		[Inject]
		private SettingsService SettingsService { get; set; }

		/// <summary>
		/// The background color to be used by the login button
		/// </summary>
		private string BackgroundColor { get; set; }

		/// <summary>
		/// The text color to be used by the login button
		/// </summary>
		private string BackgroundTextColor { get; set; }

		/// <summary>
		/// The background color to be used by the login button while hovering
		/// </summary>
		private string HoverColor { get; set; }

		/// <summary>
		/// The text color to be used by the login button while hovering
		/// </summary>
		private string HoverTextColor { get; set; }

		#endregion Private Properties
	}
}
