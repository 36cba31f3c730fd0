using Microsoft.AspNetCore.Components;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.WebInterface.Components;

public partial class LogSettingsSection : IDisposable
{
	/// <summary>
	/// Filled in by dependency injection before rendering; the markup reads its
	/// CurrentSettings.LogConfiguration to build one card per service.
	/// </summary>
	[Inject]
	private SettingsService SettingsService { get; set; } = null!;

	[Inject]
	private IUpdateService UpdateService { get; set; } = null!;

	// The reload after every save replaces the settings; the cards are built again on the new ones.
	protected override void OnInitialized() => UpdateService.OnStateChange += StateChangedHandler;

	private void StateChangedHandler() => InvokeAsync(StateHasChanged);

	public void Dispose()
	{
		UpdateService.OnStateChange -= StateChangedHandler;
		// No finalizer is declared here, so this call only stops finalization that a derived type
		// might add.
		GC.SuppressFinalize(this);
	}
}
