/*
 * Renders a device control section with two actions, factory reset and reboot, and each action
 * needs a second click to confirm. A bool flag per action picks the row's layout. The first click
 * sets the flag, and the next render shows a request to confirm with Cancel and Confirm buttons.
 * Cancel clears the flag. Confirming a reset calls SystemEventHelper, clears the flag and shows a
 * success notification. Confirming a reboot passes the injected NavigationManager and
 * NotificationService to a new RebootHelper. After every render, the shared overlay is set to
 * "none".
 */
using System.Threading.Tasks;

using Blazorise;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;

namespace SolbeLor.Embedded.WebInterface.Components
{
	public class ResetAndRestartSection : ComponentBase
	{
		// Properties
		#region Injections
		[Inject] OverlayService OverlayService { get; set; }
		[Inject] NavigationManager NavigationManager { get; set; }
		[Inject] INotificationService NotificationService { get; set; }
		#endregion
		/// <summary>
		/// Starts as "none" and OnAfterRender sets it back to "none" after every render.
		/// </summary>
		protected string RebootVisibility { get; set; } = "none";

		/// <summary>
		/// Each flag picks one row's variant: false shows the description and action button, true
		/// shows the confirm prompt. The flags are independent, so both rows can ask for
		/// confirmation at once.
		/// </summary>
		bool doFactoryReset = false, doDeviceReboot= false;

		/// <summary>
		/// firstRender is ignored, so this runs after every render. Any overlay turned on through
		/// the shared OverlayService is hidden once this component has rendered again.
		/// </summary>
		protected override void OnAfterRender(bool firstRender)
		{
			RebootVisibility = "none";
			OverlayService.Overlay = "none";
		}

		#region Private Functions
		/// <summary>
		/// If the helper throws, doFactoryReset stays true and no success notice is shown.
		/// Otherwise, clearing the flag makes the render that follows the click return the row to
		/// its description and button.
		/// </summary>
		private void FactoryResetSettings()
		{
			SystemEventHelper.ExecuteAResetToFactoryDefault();
			doFactoryReset = false;
			NotificationService.Success(message: Configuration.FactoryResetBoardMessage);
		}

		/// <summary>
		/// A new RebootHelper is built on each confirm. The EventCallback awaits this task before
		/// re-rendering, and doDeviceReboot is not cleared here.
		/// </summary>
		private async Task RebootBoardAsync()
		{
			RebootHelper rebootHelper = new RebootHelper(navigationManager: NavigationManager, notificationService: NotificationService);
			await rebootHelper.ExecuteRebootAsync();
		}
		#endregion

		#region Rendering
		/// <summary>
		/// The tree is built by hand, so sequence numbers must stay literal and unique per call
		/// site for diffing to work. The two branches of each row use separate number ranges, so a
		/// flag change replaces the row's content instead of patching it.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Heading
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "col-12 normal-div");
			builder.OpenElement(2, "h4");
			builder.AddMarkupContent(3, "<span id=\"resetAndRestartSectionHeadingText\" class=\"las la-power-off heading-section-icon\"></span>\n\t\t");
			builder.AddContent(4, Configuration.DeviceControl);
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(5, "\n\n");

			// Content card
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "id", "resetAndRestartSectionContentSection");
			builder.AddAttribute(8, "class", "card col-12 custom-card");
			builder.OpenElement(9, "div");
			builder.AddAttribute(10, "class", "card-body");

			// Factory reset row
			builder.OpenElement(11, "div");
			builder.AddAttribute(12, "class", "row row-colors");
			if (!doFactoryReset)
			{
				builder.OpenElement(13, "div");
				builder.AddAttribute(14, "class", "col-6");
				builder.OpenElement(15, "span");
				builder.AddAttribute(16, "id", "importExportSectionExportDescText");
				builder.AddAttribute(17, "class", "panel-sub-head ");
				// With no arguments, string.Format still parses the resource text as a format
				// string, so any literal brace in it must be doubled.
				builder.AddContent(18, string.Format(Configuration.ResetButtonDescription));
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(19, "\n\t\t\t\t");
				builder.OpenElement(20, "div");
				builder.AddAttribute(21, "class", "col-6");
				builder.OpenElement(22, "button");
				builder.AddAttribute(23, "id", "configurationFactoryResetButton");
				builder.AddAttribute(24, "class", "btn btn-custom");
				builder.AddAttribute(25, "style", "width: 260px");
				// Passing this as the receiver makes the component re-render after the lambda
				// runs, which switches the row to its confirm branch.
				builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { doFactoryReset = true; }));
				builder.AddMarkupContent(27, "<span class=\"las la-undo-alt\" data-inline=\"false\"></span>\n\t\t\t\t\t\t");
				builder.AddContent(28, Configuration.ResetFactorySettings);
				builder.CloseElement();
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(29, "div");
				builder.AddAttribute(30, "class", "col-6");
				builder.OpenElement(31, "span");
				builder.AddAttribute(32, "id", "configurationFactoryResetButtonDescText");
				builder.AddAttribute(33, "class", "panel-sub-head");
				builder.AddContent(34, string.Format(Configuration.ResetButtonDemand));
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(35, "\n\t\t\t\t");
				builder.OpenElement(36, "div");
				builder.AddAttribute(37, "class", "col-6");
				builder.OpenElement(38, "button");
				builder.AddAttribute(39, "id", "configurationFactoryResetCancelButton");
				builder.AddAttribute(40, "class", "btn btn-secondary");
				builder.AddAttribute(41, "style", "float: right;");
				builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { doFactoryReset = false; }));
				builder.AddContent(43, Configuration.Cancel);
				builder.CloseElement();
				builder.AddMarkupContent(44, "\n\t\t\t\t\t");
				builder.OpenElement(45, "button");
				builder.AddAttribute(46, "id", "configurationFactoryResetConfirmButton");
				builder.AddAttribute(47, "class", "btn btn-danger");
				// Only this Confirm button starts the reset, so a single click on the first button
				// never resets the device.
				builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FactoryResetSettings));
				builder.AddAttribute(49, "style", "float: right; margin-right: 20px;");
				builder.AddContent(50, Configuration.Confirm);
				builder.CloseElement();
				builder.CloseElement();
			}
			// Closes the factory reset row. Both branches leave that row as the innermost open
			// element.
			builder.CloseElement();
			builder.AddMarkupContent(51, "\n\t\t<br>\n\t\t");

			// Reboot row
			builder.OpenElement(52, "div");
			builder.AddAttribute(53, "class", "row row-colors");
			if (!doDeviceReboot)
			{
				builder.OpenElement(54, "div");
				builder.AddAttribute(55, "class", "col-6");
				builder.OpenElement(56, "span");
				builder.AddAttribute(57, "id", "rebootDeviceSectionDescText");
				builder.AddAttribute(58, "class", "panel-sub-head");
				// The board's friendly name is passed as format argument 0 for the resource text.
				// The same call is repeated for the button label and the confirm prompt.
				builder.AddContent(59, string.Format(Configuration.RebootButtonDescription, DeviceInformation.GetBoardDeviceTypeFriendlyName()));
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(60, "\n\t\t\t\t");
				builder.OpenElement(61, "div");
				builder.AddAttribute(62, "class", "col-6");
				builder.OpenElement(63, "button");
				builder.AddAttribute(64, "id", "configurationRebootButton");
				builder.AddAttribute(65, "class", "btn btn-custom");
				builder.AddAttribute(66, "type", "button");
				builder.AddAttribute(67, "style", "width: 260px");
				builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { doDeviceReboot = true; }));
				builder.AddMarkupContent(69, "<span class=\"las la-power-off\" data-inline=\"false\"></span>\n\t\t\t\t\t\t");
				builder.AddContent(70, string.Format(Configuration.RebootDevice, DeviceInformation.GetBoardDeviceTypeFriendlyName()));
				builder.CloseElement();
				builder.CloseElement();
			}
			else
			{
				builder.OpenElement(71, "div");
				builder.AddAttribute(72, "class", "col-6");
				builder.OpenElement(73, "span");
				builder.AddAttribute(74, "id", "configurationRebootButtonDescrText");
				builder.AddAttribute(75, "class", "panel-sub-head");
				builder.AddContent(76, string.Format(Configuration.RebootButtonDemand, DeviceInformation.GetBoardDeviceTypeFriendlyName()));
				builder.CloseElement();
				builder.CloseElement();
				builder.AddMarkupContent(77, "\n\t\t\t\t");
				builder.OpenElement(78, "div");
				builder.AddAttribute(79, "class", "col-6");
				builder.OpenElement(80, "button");
				builder.AddAttribute(81, "id", "configurationRebootCancelButton");
				builder.AddAttribute(82, "class", "btn btn-secondary");
				builder.AddAttribute(83, "style", "float: right;");
				builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { doDeviceReboot = false; }));
				builder.AddContent(85, Configuration.Cancel);
				builder.CloseElement();
				builder.AddMarkupContent(86, "\n\t\t\t\t\t");
				builder.OpenElement(87, "button");
				builder.AddAttribute(88, "id", "configurationRebootConfirmButton");
				builder.AddAttribute(89, "class", "btn btn-danger");
				// The async method group becomes an EventCallback that awaits RebootBoardAsync.
				builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RebootBoardAsync));
				builder.AddAttribute(91, "style", "float: right; margin-right: 20px;");
				builder.AddContent(92, Configuration.Confirm);
				builder.CloseElement();
				builder.CloseElement();
			}
			// Closes the reboot row. The next two calls close the card body and then the card, in
			// reverse order of opening.
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}
		#endregion
	}
}
