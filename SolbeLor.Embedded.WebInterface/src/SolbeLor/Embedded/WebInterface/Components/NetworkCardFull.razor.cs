/*
 * Renders a network settings card with an IPv4 column, an IPv6 column and a USB info column. The
 * layout is built by hand through RenderTreeBuilder, using Blazorise selects and text edits bound
 * to the Settings object. The current IPv4 and IPv6 Mode values set flags that decide which inputs
 * are disabled and whether each field shows an editable input or a read-only value from the
 * Dhcp/AutoConfig strings. OnInitialized subscribes to PropertyChanged on both settings objects;
 * for Ethernet cards it also subscribes to the static eth0 events and then raises a request for
 * Ethernet interface data. Incoming event values fill the read-only strings and trigger a
 * re-render. Dispose removes the same handlers, so Settings and IsEthernet must be unchanged
 * between initialization and disposal for the removal to match.
 */
using System.ComponentModel;
using System.Linq.Expressions;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;

using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;

using Blazorise;

namespace SolbeLor.Embedded.WebInterface.Components;

/// <summary>
/// Settings must be non-null before initialization, because OnInitialized, the state methods and
/// every render helper dereference Settings.Ipv4Settings and Settings.Ipv6Settings without a null
/// check.
/// </summary>
public class NetworkCardFull : ComponentBase, IDisposable
{
	// Title & Id parameters
	[Parameter]
	public string TitleCard { get; set; } = string.Empty;
	[Parameter]
	public string TitleIpv4 { get; set; } = string.Empty;
	[Parameter]
	public string TitleIpv6 { get; set; } = string.Empty;
	[Parameter]
	public string IdPrefixIpv4 { get; set; } = string.Empty;
	[Parameter]
	public string IdPrefixIpv6 { get; set; } = string.Empty;

	// Visible & Disable settings
	[Parameter]
	public bool ModeIpv4Visible { get; set; } = true;
	[Parameter]
	public bool IsEthernet { get; set; }
	/// <summary>
	/// OnInitialized and each Mode change recompute InputsIpv4Disabled, DnsInputsIpv4Disabled,
	/// InputsIpv6Disabled, Usb0InfoBoxVisible, Ipv4DhcpVisible and Ipv6AutoConfigVisible, so any
	/// value a parent passes for these is replaced once the component initializes.
	/// </summary>
	[Parameter]
	public bool InputsIpv4Disabled { get; set; }
	[Parameter]
	public bool InputsIpv6Disabled { get; set; }
	[Parameter]
	public bool DnsInputsIpv4Disabled { get; set; }
	[Parameter]
	public bool DnsInputsIpv6Disabled { get; set; }
	[Parameter]
	public bool Ipv4SettingsHidden { get; set; }
	[Parameter]
	public bool Ipv6SettingsHidden { get; set; }
	[Parameter]
	public bool Usb0InfoBoxVisible { get; set; }
	[Parameter]
	public bool Ipv4DhcpVisible { get; set; }
	[Parameter]
	public bool Ipv6AutoConfigVisible { get; set; }

	// Data settings
	[Parameter]
	public InterfaceSettings Settings { get; set; }

	// Editor settings
	[Parameter]
	public string Ipv4DhcpIp { get; set; } = string.Empty;
	/// <summary>
	/// Together with Ipv4DhcpIp, these strings hold what the read-only IPv4 fields display, and
	/// SetIpv4DhcpData overwrites them from the eth0 event.
	/// </summary>
	[Parameter]
	public string Ipv4DhcpSubnetMask { get; set; } = string.Empty;
	[Parameter]
	public string Ipv4DhcpDefaultGateway { get; set; } = string.Empty;
	[Parameter]
	public string Ipv4DhcpDnsAddress1 { get; set; } = string.Empty;
	[Parameter]
	public string Ipv4DhcpDnsAddress2 { get; set; } = string.Empty;

	/// <summary>
	/// These five strings back the read-only IPv6 fields, and SetIpv6AutoConfData overwrites them
	/// from the Ipv6Settings delivered by the eth0 event.
	/// </summary>
	[Parameter]
	public string Ipv6AutoConfigIp { get; set; } = string.Empty;
	[Parameter]
	public string Ipv6AutoConfigSubnetMask { get; set; } = string.Empty;
	[Parameter]
	public string Ipv6AutoConfigDefaultGateway { get; set; } = string.Empty;
	[Parameter]
	public string Ipv6AutoConfigDnsAddress1 { get; set; } = string.Empty;
	[Parameter]
	public string Ipv6AutoConfigDnsAddress2 { get; set; } = string.Empty;
	/// <summary>
	/// Used only as the IPv4 gateway label; the IPv6 column reads the DefGateway resource directly.
	/// </summary>
	[Parameter]
	public string DefaultGatewayText { get; set; } = Embedded.ResourceLibrary.Network.DefGateway;
	/// <summary>
	/// May be null, in which case the Dhcp-mode validation checks do nothing because they call
	/// ValidateAll through a null-conditional.
	/// </summary>
	[Parameter]
	public Validations GlobalValidations { get; set; }

	#region Events
	/// <summary>
	/// These event objects are static, so every card instance shares them, and a handler that is
	/// not removed keeps its component reachable from the static field.
	/// </summary>
	private static readonly GlobalSystemEvent<Embedded.Helper.Configuration.Models.IpSettings.Ipv4Settings> SendIpv4Eth0NetworkSettingsEvent =
	new(CommonBodeDefinitions.WebInterfaceActualIpv4Eth0NetworkSettingsEventId);
	private static readonly GlobalSystemEvent<Embedded.Helper.Configuration.Models.IpSettings.Ipv6Settings> SendIpv6Eth0NetworkSettingsEvent =
	new(CommonBodeDefinitions.WebInterfaceActualIpv6Eth0NetworkSettingsEventId);

	private static readonly GlobalSystemEvent<Embedded.Helper.Configuration.Models.IpSettings.Ipv4Settings> SendIpv4Usb0NetworkSettingsEvent =
		new(CommonBodeDefinitions.WebInterfaceActualIpv4Usb0NetworkSettingsEventId);
	private static readonly GlobalSystemEvent<Embedded.Helper.Configuration.Models.IpSettings.Ipv6Settings> SendIpv6Usb0NetworkSettingsEvent =
		new(CommonBodeDefinitions.WebInterfaceActualIpv6Usb0NetworkSettingsEventId);
	#endregion

	// Injected services
	[Inject]
	private IUpdateService UpdateService { get; set; }

	/// <summary>
	/// Standard dispose pattern: the class has no finalizer, so Dispose(bool) is reached only from
	/// here with disposing set to true.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
		{
			return;
		}

		// Removes the handlers from the settings objects Settings references now, which are the
		// ones subscribed only if the Settings parameter was not swapped for another object.
		Settings.Ipv4Settings.PropertyChanged -= Settings_PropertyChanged;
		Settings.Ipv6Settings.PropertyChanged -= Settings_PropertyChanged;

		// Mirrors the IsEthernet check in OnInitialized, because only Ethernet cards subscribed to
		// the eth0 events.
		if (IsEthernet)
		{
			SendIpv4Eth0NetworkSettingsEvent.Raised -= UpdateIpv4NetworkSettingsEventOnRaised;
			SendIpv6Eth0NetworkSettingsEvent.Raised -= UpdateIpv6NetworkSettingsEventOnRaised;
		}
	}

	// ##### METHODS ##### //
	protected override void OnInitialized()
	{
		Settings.Ipv4Settings.PropertyChanged += Settings_PropertyChanged;
		Settings.Ipv6Settings.PropertyChanged += Settings_PropertyChanged;

		// The flags are computed from the current Mode before the first render, so the initial
		// layout already matches the stored settings.
		SetIpv4DisableState();
		SetIpv6DisableState();

		SetUsbInfoBoxVisibleState();

		SetIpv4Visibility();
		SetIpv6Visibility();

		// The handlers are attached before the request below is raised, so any settings published
		// in response can reach UpdateIpv4/Ipv6NetworkSettingsEventOnRaised.
		if (IsEthernet)
		{
			//	Subscribe update network values event from eth0
			SendIpv4Eth0NetworkSettingsEvent.Raised += UpdateIpv4NetworkSettingsEventOnRaised;
			SendIpv6Eth0NetworkSettingsEvent.Raised += UpdateIpv6NetworkSettingsEventOnRaised;

			// Builds a fresh event object for the interface-data request and raises it once with
			// the Ethernet value to ask for the current eth0 data.
			var sender = new GlobalSystemEvent<Embedded.Helper.Network.NetworkInterface>(CommonBodeDefinitions.GetNetworkInterfaceDataEventId);
			sender.Raise(Embedded.Helper.Network.NetworkInterface.Ethernet);
		}
	}

	void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// Ignores null arguments and notifications that carry no property name, such as a change
		// raised for all properties with a null name.
		if (e == null || e.PropertyName == null) { return; }

		if (e.PropertyName.Equals("Mode"))
		{
			// Uses an exact type comparison, so an instance of a subclass of Ipv4Settings would
			// not update the IPv4 flags.
			if (sender?.GetType() == typeof(Embedded.Helper.Configuration.Models.IpSettings.Ipv4Settings))
			{
				SetIpv4DisableState();
				SetIpv4Visibility();
				// The USB info box state is refreshed here only, and not on IPv6 changes, although
				// its inputs are the Ipv6SettingsHidden and IsEthernet parameters.
				SetUsbInfoBoxVisibleState();
				CheckIpv4SettingsValidationInDhcpMode();
			}
		}

		if (e.PropertyName.Equals("Mode"))
		{
			if (sender?.GetType() == typeof(Embedded.Helper.Configuration.Models.IpSettings.Ipv6Settings))
			{
				SetIpv6DisableState();
				SetIpv6Visibility();
				CheckIpv6SettingsValidationInDhcpMode();
			}
		}

		// Runs for every named property change, not only Mode, so editing Ip or DNS values also
		// re-renders. InvokeAsync puts StateHasChanged on the renderer's dispatcher, because
		// PropertyChanged may be raised off that context.
		InvokeAsync(StateHasChanged);
	}

	private void CheckIpv4SettingsValidationInDhcpMode()
	{
		// Runs ValidateAll on the shared Validations only when IPv4 has just switched to Dhcp.
		if (Settings.Ipv4Settings.Mode.Equals(InterfaceModeIpv4.Dhcp))
		{
			GlobalValidations?.ValidateAll();
		}
	}

	private void CheckIpv6SettingsValidationInDhcpMode()
	{
		// The condition is negated, so ValidateAll runs for every IPv6 mode except Dhcp.
		if (!Settings.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.Dhcp))
		{
			GlobalValidations?.ValidateAll();
		}
	}

	#region Events

	/// <summary>
	/// Handler for the static eth0 IPv4 event; it ignores the sender and passes the payload
	/// straight to SetIpv4DhcpData.
	/// </summary>
	private void UpdateIpv4NetworkSettingsEventOnRaised(object sender, Embedded.Helper.Configuration.Models.IpSettings.Ipv4Settings settings)
	{
		SetIpv4DhcpData(settings);
	}

	private void UpdateIpv6NetworkSettingsEventOnRaised(object sender, Embedded.Helper.Configuration.Models.IpSettings.Ipv6Settings settings)
	{
		SetIpv6AutoConfData(settings);
	}
	#endregion Events

	#region States
	private void SetIpv4DisableState()
	{
		// Disabling needs both Dhcp mode and an Ethernet card. With Mode = Dhcp and IsEthernet =
		// true both flags become true; with IsEthernet = false they stay false even in Dhcp mode.
		InputsIpv4Disabled = Settings.Ipv4Settings.Mode.Equals(InterfaceModeIpv4.Dhcp) && IsEthernet;
		DnsInputsIpv4Disabled = Settings.Ipv4Settings.Mode.Equals(InterfaceModeIpv4.Dhcp) && IsEthernet;
	}

	/// <summary>
	/// IPv6 inputs are disabled in AutoConfiguration or Disabled mode, which is the same condition
	/// SetIpv6Visibility uses, so in those modes the editable inputs are both hidden and disabled.
	/// </summary>
	private void SetIpv6DisableState()
		=> InputsIpv6Disabled = Settings.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.AutoConfiguration) ||
								Settings.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.Disabled);

	/// <summary>
	/// The box appears only on a non-Ethernet card whose IPv6 column is hidden.
	/// </summary>
	private void SetUsbInfoBoxVisibleState()
	{
		Usb0InfoBoxVisible = Ipv6SettingsHidden && !IsEthernet;
	}

	/// <summary>
	/// When true, each IPv4 field hides its editable input and shows the read-only Dhcp value
	/// instead. This depends on Mode alone, unlike the disable flags, which also require
	/// IsEthernet.
	/// </summary>
	private void SetIpv4Visibility() => Ipv4DhcpVisible = Settings.Ipv4Settings.Mode.Equals(InterfaceModeIpv4.Dhcp);

	private void SetIpv6Visibility()
	{
		// The auto-config column is shown only for the AutoConfiguration and Disabled IPv6 modes.
		Ipv6AutoConfigVisible = Settings.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.AutoConfiguration) ||
								Settings.Ipv6Settings.Mode.Equals(InterfaceModeIpv6.Disabled);
	}
	#endregion States

	#region Setter
	/// <summary>
	/// Copies all five values and then re-renders through InvokeAsync, because the event may arrive
	/// off the renderer's context. A null settings argument would throw on the first read.
	/// </summary>
	private void SetIpv4DhcpData(Ipv4Settings settings)
	{
		Ipv4DhcpIp = settings.Ip;
		Ipv4DhcpSubnetMask = settings.SubnetMask;
		Ipv4DhcpDefaultGateway = settings.DefaultGateway;
		Ipv4DhcpDnsAddress1 = settings.DnsAddress1;
		Ipv4DhcpDnsAddress2 = settings.DnsAddress2;

		InvokeAsync(StateHasChanged);
	}

	private void SetIpv6AutoConfData(Ipv6Settings settings)
	{
		Ipv6AutoConfigIp = settings.Ip;
		Ipv6AutoConfigSubnetMask = settings.SubnetMask;
		Ipv6AutoConfigDefaultGateway = settings.DefaultGateway;
		Ipv6AutoConfigDnsAddress1 = settings.DnsAddress1;
		Ipv6AutoConfigDnsAddress2 = settings.DnsAddress2;

		InvokeAsync(StateHasChanged);
	}
	#endregion

	#region Layout
	/// <summary>
	/// Three nested divs wrap the columns. Each column helper gets its own sequence number (6, 7,
	/// 8) and opens a region, so the numbering inside each helper restarts at 0 without clashing.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "card col-12 networkCardPanel");
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "card-body");
		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "row row-cols-md-2");

		// All three columns are always emitted; hidden ones are switched off with the d-none class
		// and not left out of the tree.
		BuildIpv4Column(builder, 6);
		BuildIpv6Column(builder, 7);
		BuildUsb0InfoColumn(builder, 8);

		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void BuildIpv4Column(RenderTreeBuilder builder, int sequence)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		// The class gets "d-none" appended when hidden: Ipv4SettingsHidden = true gives "p-3 col
		// d-none", and false gives "p-3 col " with a trailing space.
		builder.AddAttribute(1, "class", "p-3 col " + (Ipv4SettingsHidden ? "d-none" : string.Empty));

		BuildColumnTitle(builder, 2, IdPrefixIpv4, TitleIpv4);

		// ModeIpv4Visible = false hides only the mode selector row, while the field sections stay
		// visible.
		BuildModeSection<InterfaceModeIpv4>(builder, 3, IdPrefixIpv4,
			"row row-network-panels " + (!ModeIpv4Visible ? "d-none" : string.Empty),
			() => Settings.Ipv4Settings.Mode, value => Settings.Ipv4Settings.Mode = value, () => Settings.Ipv4Settings.Mode);

		// Only the address input also passes InputsIpv4Disabled as readOnly; the other IPv4 inputs
		// leave ReadOnly unset.
		BuildFieldSection(builder, 4, IdPrefixIpv4, "IpAddress", Embedded.ResourceLibrary.Network.Ipv4, Ipv4DhcpVisible,
			InputField(IdPrefixIpv4 + "-AddressInputId", Embedded.ResourceLibrary.Network.Ipv4Placeholder, InputsIpv4Disabled,
				() => Settings.Ipv4Settings.Ip, value => Settings.Ipv4Settings.Ip = value, () => Settings.Ipv4Settings.Ip, InputsIpv4Disabled),
			AutoValueField(IdPrefixIpv4 + "-AddressWatchId", () => Ipv4DhcpIp, value => Ipv4DhcpIp = value, () => Ipv4DhcpIp));

		BuildFieldSection(builder, 5, IdPrefixIpv4, "Subnetmask", Embedded.ResourceLibrary.Network.Subnetmask, Ipv4DhcpVisible,
			InputField(IdPrefixIpv4 + "-SubnetMaskInputId", Embedded.ResourceLibrary.Network.Ipv4SubnetmaskPlaceholder, InputsIpv4Disabled,
				() => Settings.Ipv4Settings.SubnetMask, value => Settings.Ipv4Settings.SubnetMask = value, () => Settings.Ipv4Settings.SubnetMask),
			AutoValueField(IdPrefixIpv4 + "-SubnetMaskWatchId", () => Ipv4DhcpSubnetMask, value => Ipv4DhcpSubnetMask = value, () => Ipv4DhcpSubnetMask));

		BuildFieldSection(builder, 6, IdPrefixIpv4, "DefaultGateway", DefaultGatewayText, Ipv4DhcpVisible,
			InputField(IdPrefixIpv4 + "-DefaultGatewayInputId", Embedded.ResourceLibrary.Network.Ipv4DefaultGatewayPlaceholder, InputsIpv4Disabled,
				() => Settings.Ipv4Settings.DefaultGateway, value => Settings.Ipv4Settings.DefaultGateway = value, () => Settings.Ipv4Settings.DefaultGateway),
			AutoValueField(IdPrefixIpv4 + "-DefaultGatewayWatchId", () => Ipv4DhcpDefaultGateway, value => Ipv4DhcpDefaultGateway = value, () => Ipv4DhcpDefaultGateway));

		// Both DNS inputs follow DnsInputsIpv4Disabled rather than InputsIpv4Disabled; the two are
		// currently computed identically.
		BuildFieldSection(builder, 7, IdPrefixIpv4, "DnsAddress1", Embedded.ResourceLibrary.Network.DnsAddr1, Ipv4DhcpVisible,
			InputField(IdPrefixIpv4 + "-DnsAddress1InputId", Embedded.ResourceLibrary.Network.Ipv4DnsServerPlaceholder, DnsInputsIpv4Disabled,
				() => Settings.Ipv4Settings.DnsAddress1, value => Settings.Ipv4Settings.DnsAddress1 = value, () => Settings.Ipv4Settings.DnsAddress1),
			AutoValueField(IdPrefixIpv4 + "-DnsAddress1WatchId", () => Ipv4DhcpDnsAddress1, value => Ipv4DhcpDnsAddress1 = value, () => Ipv4DhcpDnsAddress1));

		BuildFieldSection(builder, 8, IdPrefixIpv4, "DnsAddress2", Embedded.ResourceLibrary.Network.DnsAddr2, Ipv4DhcpVisible,
			InputField(IdPrefixIpv4 + "-DnsAddress2InputId", Embedded.ResourceLibrary.Network.Ipv4DnsServerPlaceholder, DnsInputsIpv4Disabled,
				() => Settings.Ipv4Settings.DnsAddress2, value => Settings.Ipv4Settings.DnsAddress2 = value, () => Settings.Ipv4Settings.DnsAddress2),
			AutoValueField(IdPrefixIpv4 + "-DnsAddress2WatchId", () => Ipv4DhcpDnsAddress2, value => Ipv4DhcpDnsAddress2 = value, () => Ipv4DhcpDnsAddress2));

		builder.CloseElement();
		builder.CloseRegion();
	}

	private void BuildIpv6Column(RenderTreeBuilder builder, int sequence)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "p-3 col " + (Ipv6SettingsHidden ? "d-none" : string.Empty));

		BuildColumnTitle(builder, 2, IdPrefixIpv6, TitleIpv6);

		// Unlike IPv4, the IPv6 mode row has no parameter that hides it; it hides only when the
		// whole column does.
		BuildModeSection<InterfaceModeIpv6>(builder, 3, IdPrefixIpv6, "row row-network-panels",
			() => Settings.Ipv6Settings.Mode, value => Settings.Ipv6Settings.Mode = value, () => Settings.Ipv6Settings.Mode);

		BuildFieldSection(builder, 4, IdPrefixIpv6, "IpAddress", Embedded.ResourceLibrary.Network.Ipv6, Ipv6AutoConfigVisible,
			InputField(IdPrefixIpv6 + "-AddressInputId", Embedded.ResourceLibrary.Network.Ipv6Placeholder, InputsIpv6Disabled,
				() => Settings.Ipv6Settings.Ip, value => Settings.Ipv6Settings.Ip = value, () => Settings.Ipv6Settings.Ip),
			AutoValueField(IdPrefixIpv6 + "-AddressWatchId", () => Ipv6AutoConfigIp, value => Ipv6AutoConfigIp = value, () => Ipv6AutoConfigIp));

		BuildFieldSection(builder, 5, IdPrefixIpv6, "Subnetmask", Embedded.ResourceLibrary.Network.Subnetmask, Ipv6AutoConfigVisible,
			InputField(IdPrefixIpv6 + "-SubnetMaskInputId", Embedded.ResourceLibrary.Network.Ipv6SubnetmaskPlaceholder, InputsIpv6Disabled,
				() => Settings.Ipv6Settings.SubnetMask, value => Settings.Ipv6Settings.SubnetMask = value, () => Settings.Ipv6Settings.SubnetMask),
			AutoValueField(IdPrefixIpv6 + "-SubnetMaskWatchId", () => Ipv6AutoConfigSubnetMask, value => Ipv6AutoConfigSubnetMask = value, () => Ipv6AutoConfigSubnetMask));

		BuildFieldSection(builder, 6, IdPrefixIpv6, "DefaultGateway", Embedded.ResourceLibrary.Network.DefGateway, Ipv6AutoConfigVisible,
			InputField(IdPrefixIpv6 + "-DefaultGatewayInputId", Embedded.ResourceLibrary.Network.IPv6DefaultGatewayPlaceholder, InputsIpv6Disabled,
				() => Settings.Ipv6Settings.DefaultGateway, value => Settings.Ipv6Settings.DefaultGateway = value, () => Settings.Ipv6Settings.DefaultGateway),
			AutoValueField(IdPrefixIpv6 + "-DefaultGatewayWatchId", () => Ipv6AutoConfigDefaultGateway, value => Ipv6AutoConfigDefaultGateway = value, () => Ipv6AutoConfigDefaultGateway));

		// Both IPv6 DNS inputs use InputsIpv6Disabled; DnsInputsIpv6Disabled is not read anywhere
		// in the layout.
		BuildFieldSection(builder, 7, IdPrefixIpv6, "DnsAddress1", Embedded.ResourceLibrary.Network.Nameserver1, Ipv6AutoConfigVisible,
			InputField(IdPrefixIpv6 + "-DnsAddress1InputId", Embedded.ResourceLibrary.Network.IPv6NameserverPlaceholder, InputsIpv6Disabled,
				() => Settings.Ipv6Settings.DnsAddress1, value => Settings.Ipv6Settings.DnsAddress1 = value, () => Settings.Ipv6Settings.DnsAddress1),
			AutoValueField(IdPrefixIpv6 + "-DnsAddress1WatchId", () => Ipv6AutoConfigDnsAddress1, value => Ipv6AutoConfigDnsAddress1 = value, () => Ipv6AutoConfigDnsAddress1));

		BuildFieldSection(builder, 8, IdPrefixIpv6, "DnsAddress2", Embedded.ResourceLibrary.Network.Nameserver2, Ipv6AutoConfigVisible,
			InputField(IdPrefixIpv6 + "-DnsAddress2InputId", Embedded.ResourceLibrary.Network.IPv6NameserverPlaceholder, InputsIpv6Disabled,
				() => Settings.Ipv6Settings.DnsAddress2, value => Settings.Ipv6Settings.DnsAddress2 = value, () => Settings.Ipv6Settings.DnsAddress2),
			AutoValueField(IdPrefixIpv6 + "-DnsAddress2WatchId", () => Ipv6AutoConfigDnsAddress2, value => Ipv6AutoConfigDnsAddress2 = value, () => Ipv6AutoConfigDnsAddress2));

		builder.CloseElement();
		builder.CloseRegion();
	}

	private void BuildUsb0InfoColumn(RenderTreeBuilder builder, int sequence)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		// Shown only when Usb0InfoBoxVisible is true; otherwise the column is kept in the tree
		// with d-none.
		builder.AddAttribute(1, "class", "p-3 col " + (!Usb0InfoBoxVisible ? "d-none" : string.Empty));
		// The transparent underscore heading takes up a heading-sized row, matching the height of
		// the title rows in the other columns.
		builder.AddMarkupContent(2, "<div class=\"row\"><div class=\"col-sm\"><h6 style=\"color:transparent\">_</h6></div></div>");

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "row");
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "col-sm");
		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "alert alert-dark alert-dismissible fade show");

		builder.OpenElement(9, "h5");
		builder.AddAttribute(10, "class", "alert-heading");
		builder.AddMarkupContent(11, "<i class=\"las la-info-circle\"></i>");
		builder.AddContent(12, Embedded.ResourceLibrary.Network.Usb0InfoHeader);
		builder.CloseElement();

		builder.AddMarkupContent(13, "<hr>");

		builder.OpenElement(14, "p");
		builder.AddContent(15, Embedded.ResourceLibrary.Network.Usb0InfoLine);
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Static helper that renders the bold column heading, with an id derived from the prefix, e.g.
	/// prefix "x" gives "x-networkCardTitleText".
	/// </summary>
	private static void BuildColumnTitle(RenderTreeBuilder builder, int sequence, string idPrefix, string title)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "row");
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "col-sm");
		builder.OpenElement(4, "h6");
		builder.AddAttribute(5, "id", idPrefix + "-networkCardTitleText");
		builder.OpenElement(6, "strong");
		builder.AddContent(7, title);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Renders the left-hand label cell of a section row, tagged with the given id for lookup.
	/// </summary>
	private static void BuildSubHead(RenderTreeBuilder builder, int sequence, string titleId, string title)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "col-sm");
		builder.OpenElement(2, "span");
		builder.AddAttribute(3, "id", titleId);
		builder.AddAttribute(4, "class", "panel-sub-head");
		builder.AddContent(5, title);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Generic over the mode enum so the IPv4 and IPv6 columns share one selector. The caller
	/// passes a getter, a setter and an expression for the same Mode property.
	/// </summary>
	private void BuildModeSection<TMode>(RenderTreeBuilder builder, int sequence, string idPrefix, string sectionClass,
		Func<TMode> getMode, Action<TMode> setMode, Expression<Func<TMode>> modeExpression) where TMode : struct, Enum
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "id", idPrefix + "-networkCardChangeModeSection");
		builder.AddAttribute(2, "class", sectionClass);

		BuildSubHead(builder, 3, idPrefix + "-networkCardChangeModeTitel", Embedded.ResourceLibrary.Network.ChangeMode);

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "col-sm row-sys");
		builder.AddAttribute(6, "style", "display: flex");
		builder.OpenComponent<Validation>(7);
		builder.AddAttribute(8, "Status", ValidationStatus.None);
		// Wrapping the select in a Blazorise Validation with status None puts it under the
		// validation framework without giving it a validation state.
		builder.AddAttribute(9, "ChildContent", (RenderFragment)(validationBuilder =>
		{
			validationBuilder.OpenComponent<Select<TMode>>(10);
			validationBuilder.AddAttribute(11, "id", idPrefix + "-ModeSelectId");
			validationBuilder.AddAttribute(12, "Class", "custom-select");
			// getMode is read each time this fragment renders, so the select shows the current
			// Mode after a re-render.
			validationBuilder.AddAttribute(13, "SelectedValue", getMode());
			// Creating the callback with this as receiver makes Blazor re-render this component
			// after setMode stores the selected value.
			validationBuilder.AddAttribute(14, "SelectedValueChanged", EventCallback.Factory.Create<TMode>(this, setMode));
			// The expression identifies the bound Mode property, which the Blazorise select uses
			// for its binding and validation.
			validationBuilder.AddAttribute(15, "SelectedValueExpression", modeExpression);
			validationBuilder.AddAttribute(16, "ChildContent", (RenderFragment)(selectBuilder =>
			{
				// Enum.GetValues yields the members sorted by their underlying values, so the
				// options appear in that order, each labelled with the text from GetFriendlyName.
				foreach (Enum mode in Enum.GetValues(typeof(TMode)))
				{
					string enumValueNice = CommonExtensions.GetFriendlyName(mode);
					selectBuilder.OpenComponent<SelectItem<object>>(17);
					selectBuilder.AddAttribute(18, "Value", mode);
					selectBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(20, enumValueNice)));
					// Keys each option by its enum value, so the diff matches options by value and
					// not by position.
					selectBuilder.SetKey(mode);
					selectBuilder.CloseComponent();
				}
			}));
			validationBuilder.CloseComponent();
		}));
		builder.CloseComponent();
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Each field row holds two cells, and exactly one of them is visible. With autoValueVisible =
	/// false the input cell has class "col-sm " and the read-only cell "col-sm d-none"; with true
	/// the classes swap.
	/// </summary>
	private static void BuildFieldSection(RenderTreeBuilder builder, int sequence, string idPrefix, string sectionName, string title,
		bool autoValueVisible, RenderFragment inputField, RenderFragment autoValueField)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		// Ids are built from prefix and section name, e.g. prefix "p" and "IpAddress" give
		// "p-networkCardChangeIpAddressSection".
		builder.AddAttribute(1, "id", idPrefix + "-networkCardChange" + sectionName + "Section");
		builder.AddAttribute(2, "class", "row row-network-panels");

		BuildSubHead(builder, 3, idPrefix + "-networkCardChange" + sectionName + "Titel", title);

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "col-sm " + (autoValueVisible ? "d-none" : string.Empty));
		builder.AddContent(6, inputField);
		builder.CloseElement();

		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "col-sm " + (!autoValueVisible ? "d-none" : string.Empty));
		builder.AddContent(9, autoValueField);
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Returns a RenderFragment instead of rendering at once, so the text is read through getText
	/// only when BuildFieldSection places the fragment in the tree.
	/// </summary>
	private RenderFragment InputField(string inputId, string placeholder, bool disabled,
		Func<string> getText, Action<string> setText, Expression<Func<string>> textExpression, bool? readOnly = null) => builder =>
	{
		builder.OpenComponent<Validation>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(validationBuilder =>
		{
			validationBuilder.OpenComponent<TextEdit>(2);
			// With readOnly left null the ReadOnly attribute is not added at all, so the TextEdit
			// keeps its own default.
			if (readOnly.HasValue)
			{
				validationBuilder.AddAttribute(3, "ReadOnly", readOnly.Value);
			}
			validationBuilder.AddAttribute(4, "id", inputId);
			validationBuilder.AddAttribute(5, "Placeholder", placeholder);
			validationBuilder.AddAttribute(6, "Disabled", disabled);
			validationBuilder.AddAttribute(7, "Class", "input-network");
			validationBuilder.AddAttribute(8, "Text", getText());
			// Edits flow back through setText into the settings object, and the receiver this
			// makes the component re-render afterwards.
			validationBuilder.AddAttribute(9, "TextChanged", EventCallback.Factory.Create<string>(this, setText));
			validationBuilder.AddAttribute(10, "TextExpression", textExpression);
			// Validation errors for this input show as a tooltip, not as inline text.
			validationBuilder.AddAttribute(11, "Feedback", (RenderFragment)(feedbackBuilder =>
			{
				feedbackBuilder.OpenComponent<ValidationError>(12);
				feedbackBuilder.AddAttribute(13, "Tooltip", true);
				feedbackBuilder.CloseComponent();
			}));
			validationBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	};

	/// <summary>
	/// Always both ReadOnly and Disabled, so users cannot edit these values. They change only when
	/// the Set*Data methods overwrite the backing strings.
	/// </summary>
	private RenderFragment AutoValueField(string watchId, Func<string> getText, Action<string> setText,
		Expression<Func<string>> textExpression) => builder =>
	{
		builder.OpenComponent<TextEdit>(0);
		builder.AddAttribute(1, "ReadOnly", true);
		builder.AddAttribute(2, "id", watchId);
		builder.AddAttribute(3, "Disabled", true);
		builder.AddAttribute(4, "Class", "input-network");
		builder.AddAttribute(5, "Text", getText());
		// Bound back to the same string so the TextEdit has a full two-way binding with value,
		// callback and expression.
		builder.AddAttribute(6, "TextChanged", EventCallback.Factory.Create<string>(this, setText));
		builder.AddAttribute(7, "TextExpression", textExpression);
		builder.CloseComponent();
	};
	#endregion Layout
}
