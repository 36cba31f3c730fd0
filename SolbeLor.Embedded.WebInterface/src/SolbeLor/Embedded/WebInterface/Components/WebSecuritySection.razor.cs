/*
 * Renders the web security settings section of the web interface, building its render tree by hand
 * in BuildRenderTree instead of from markup. The section has two cards. The first holds a
 * drop-down bound directly to the transport security value in the injected SettingsService's
 * current settings. The second holds a Blazorise FilePicker for a user certificate. When an upload
 * starts, the picker calls OnFileUpload. That method buffers the file in memory, writes it to a
 * fixed certificate file, logs any failure and then asks for a re-render. The picker instance is
 * captured into filePickerCertificate after rendering, and the buttons template reads upload
 * progress from that reference.
 */
using Microsoft.AspNetCore.Components;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.WebInterface.Helper;

using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Events;

using SolbeLor.Embedded.Helper.Enumerations;


namespace SolbeLor.Embedded.WebInterface.Components;
        using System.ComponentModel;
        using System.ComponentModel.DataAnnotations;
        using System.Linq.Expressions;
        using System.Runtime.CompilerServices;
        using Blazorise;
        using Microsoft.AspNetCore.Components.Rendering;
        using Microsoft.AspNetCore.Components.Web;
        using SolbeLor.BaseCommon;
        using SolbeLor.Tools.Common.Helper;
        using SolbeLor.Tools.Common.Logging;

        /// <summary>
        /// Web security configuration section
        /// </summary>
        public class WebSecuritySection : ComponentBase, IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Web Security Configuration Section visibility
            /// </summary>
            private bool webSecurityConfigurationVisible = true;

            /// <summary>
            /// Set by the reference capture at the end of BuildRenderTree, so it is null during the
            /// first render and only holds the picker afterwards. This is why the progress bar
            /// reads it through the null-conditional operator.
            /// </summary>
            private FilePicker filePickerCertificate;

            /// <summary>
            /// Upload filename of user certificate
            /// </summary>
            private string? filenameOfUserCertificate;


            /// <summary>
            /// Settings Service
            /// </summary>
            [Inject] private SettingsService SettingsService { get; set; }

            /// <summary>
            /// Global event for restarting server
            /// </summary>
            private GlobalSystemEvent<string> restartWebServerEvent = new(CommonBodeDefinitions.ProcessWatcherRestartServiceEventId);

            /// <inheritdoc />
            public void Dispose()
            {
                // Dispose(true) marks a call from user code rather than from a finalizer. Here it
                // reaches the empty virtual overload, which derived types can override to release
                // their own resources.
                Dispose(true);
                // This class declares no finalizer, so this call only matters for a derived type
                // that adds one.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Dispose resource
            /// </summary>
            /// <param name="disposing">Whether disposing</param>
            protected virtual void Dispose(bool disposing)
            {
            }

            /// <summary>
            /// Occurs when a property value changes.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Property has been changed
            /// </summary>
            /// <param name="propertyName">Property name</param>
            protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                // The null-conditional invoke does nothing when there are no subscribers.
                // CallerMemberName fills in the calling member's name when the argument is left
                // out.
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <inheritdoc />
            protected override void OnInitialized()
            {
            }


            /// <summary>
            /// The Upload callback of the FilePicker, wired up in BuildRenderTree, which makes it
            /// the only path by which uploaded bytes reach disk in this component.
            /// </summary>
            private async Task OnFileUpload(FileUploadEventArgs e)
            {
                // Failures while reading the upload, copying it or writing the file are logged in
                // the catch block. The exception does not propagate to the picker that awaited
                // this callback.
                try
                {
                    // The whole upload is read into memory before the target file is opened. If
                    // reading the upload fails, File.Open is never reached and the existing
                    // certificate file is left as it was.
                    using (var resultMemoryStream = new MemoryStream())
                    {
                        // Passing long.MaxValue lifts the stream's own size limit. The only size
                        // cap left is the MaxFileSize of 1000000 bytes set on the picker in
                        // BuildRenderTree.
                        await e.File.OpenReadStream(maxAllowedSize: long.MaxValue).CopyToAsync(resultMemoryStream);
                        // Rewinds the buffer after it is filled. Without this, the CopyToAsync
                        // below would start at the end of the stream and write zero bytes.
                        resultMemoryStream.Position = 0;
                        // Only records the uploaded name joined to the shared user path. The bytes
                        // are written to the fixed UserCertificateWebUiFile below, not to this
                        // path.
                        this.filenameOfUserCertificate = Path.Combine(CommonBodeDefinitions.PathToSharedUser,
                            e.File.Name);
                        // FileMode.Create creates the file or truncates an existing one, so each
                        // upload replaces the previous certificate content completely.
                        await using (var streamToWriteTo =
                                     File.Open(CommonBodeDefinitions.UserCertificateWebUiFile, FileMode.Create))
                        {
                            await resultMemoryStream.CopyToAsync(streamToWriteTo);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // The message is built inside a lambda, so formatting happens only when the
                    // logger evaluates it. The exception object itself is passed along for the log
                    // entry.
                    Log.Write(() => string.Format(LogMessages.LogError_FileUpload, exc.Message), "WebInterface", LogLevel.Error, this, exc);
                }
                finally
                {
                    // Runs on both success and failure. InvokeAsync moves StateHasChanged onto the
                    // renderer's context, so the component re-renders even though this method
                    // resumed after awaits.
                    await InvokeAsync(StateHasChanged).ConfigureAwait(false);
                }
            }

            /// <inheritdoc />
            protected override void BuildRenderTree(RenderTreeBuilder builder)
            {
                // Each sequence number is a fixed literal tied to its source position, and the
                // renderer diffs successive renders by these numbers. They must stay constant and
                // increasing; gaps such as 5, 15 and 24 are harmless.
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "col-12 normal-div");
                builder.OpenElement(2, "h4");
                builder.AddMarkupContent(3, "<span class=\"las la-user-shield heading-section-icon\"></span>\n\t\t");
                // Section heading text comes from the Configuration resource, next to a fixed icon
                // span added as raw markup.
                builder.AddContent(4, Configuration.WebSecuritySectionHeader);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "id", "WebSecurityConfigurationSection");
                // Visibility is handled by adding the Bootstrap d-none class, so the card stays in
                // the DOM when hidden. With true the class string is "card col-12 custom-card-info
                // " and with false it ends in "d-none".
                builder.AddAttribute(8, "class", "card col-12 custom-card-info " + (this.webSecurityConfigurationVisible ? string.Empty : "d-none"));
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "card-body");
                builder.OpenElement(11, "h5");
                builder.AddAttribute(12, "id", "WebSecurityConfigurationSectionHeader");
                builder.AddAttribute(13, "class", "card-title mb-4");
                builder.AddContent(14, Configuration.TransportSecurityHeader);
                builder.CloseElement();

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "row row-sys vert-align mb-3");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "col-4");
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "id", "WebSecurityConfigurationTransportSecurityDesc");
                builder.AddAttribute(22, "class", "panel-sub-head vert-align");
                builder.AddContent(23, Configuration.TransportSecurity);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "col-8");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "row row-sys");
                // The drop-down is typed to TransportSecurity, so its values and items are enum
                // values rather than strings.
                builder.OpenComponent<Select<TransportSecurity>>(29);
                builder.AddAttribute(30, "id", "WebSecurityConfigurationTransportSecurity");
                builder.AddComponentParameter(31, "Class", "custom-select");
                // These three parameters are two-way binding written by hand: SelectedValue reads
                // the setting, SelectedValueChanged writes it back, and SelectedValueExpression
                // names the bound field for the form validation machinery.
                builder.AddComponentParameter(32, "SelectedValue", this.SettingsService.CurrentSettings.WebInterfaceSettings.TransportSecurity);
                // The new value is written straight into the shared settings object, and nothing
                // here persists it. Passing this as the receiver makes Blazor re-render this
                // component after the callback.
                builder.AddComponentParameter(33, "SelectedValueChanged", EventCallback.Factory.Create<TransportSecurity>(this,
                    value => this.SettingsService.CurrentSettings.WebInterfaceSettings.TransportSecurity = value));
                builder.AddComponentParameter(34, "SelectedValueExpression",
                    (Expression<Func<TransportSecurity>>)(() => this.SettingsService.CurrentSettings.WebInterfaceSettings.TransportSecurity));
                builder.AddAttribute(35, "ChildContent", (RenderFragment)(selectBuilder =>
                {
                    // Options are built from every TransportSecurity value, once. Each value is
                    // expected to carry a DisplayAttribute whose name is the label shown.
                    foreach (TransportSecurity enumValue in Enum.GetValues<TransportSecurity>().Distinct())
                    {
                        // Each enum value becomes one SelectItem whose Value is that enum value.
                        selectBuilder.OpenComponent<SelectItem<TransportSecurity>>(36);
                        selectBuilder.AddComponentParameter(37, "Value", enumValue);
                        // The label comes from DisplayAttribute.GetName, which returns the
                        // localized name when the attribute declares a resource type.
                        selectBuilder.AddAttribute(38, "ChildContent", (RenderFragment)(itemBuilder =>
                            itemBuilder.AddContent(39, CommonExtensions.GetAttribute<DisplayAttribute>(enumValue).GetName())));
                        // Keying items by their enum value lets the diff match options by value
                        // rather than by position across renders.
                        selectBuilder.SetKey(enumValue);
                        selectBuilder.CloseComponent();
                    }
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Empty div placed between the transport security card and the upload card.
                builder.AddMarkupContent(41, "<div></div>");

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "id", "uploadSection");
                builder.AddAttribute(44, "class", "card col-12 custom-card-info");
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "card-body");
                builder.OpenElement(47, "h5");
                builder.AddAttribute(48, "id", "WebSecurityConfigurationSectionHeader");
                builder.AddAttribute(49, "class", "card-title mb-4");
                builder.AddContent(50, Configuration.UploadUserCertificate);
                builder.CloseElement();

                // Configured for a single file (Multiple is false), limited by the certificate
                // file filter and a 1000000 byte maximum, and shown in list mode.
                builder.OpenComponent<FilePicker>(52);
                builder.AddComponentParameter(53, "Filter", CommonBodeDefinitions.UploadCertificateFileFilter);
                // Creating the callback with this as the receiver means the component re-renders
                // after OnFileUpload completes, in addition to its own StateHasChanged call.
                builder.AddComponentParameter(54, "Upload", EventCallback.Factory.Create<FileUploadEventArgs>(this, this.OnFileUpload));
                builder.AddComponentParameter(55, "ShowMode", FilePickerShowMode.List);
                builder.AddComponentParameter(56, "MaxFileSize", 1000000L);
                builder.AddComponentParameter(57, "Multiple", false);
                // Rendered for each file in the list, where context.File is that file's entry. It
                // shows the name and readable size on the left and a status icon on the right.
                builder.AddAttribute(58, "FileTemplate", (RenderFragment<FilePickerFileContext>)(context => fileBuilder =>
                {
                    fileBuilder.OpenComponent<Div>(59);
                    fileBuilder.AddComponentParameter(60, "Flex", Flex.JustifyContent.Between);
                    fileBuilder.AddAttribute(61, "ChildContent", (RenderFragment)(rowBuilder =>
                    {
                        rowBuilder.OpenComponent<Div>(62);
                        rowBuilder.AddAttribute(63, "ChildContent", (RenderFragment)(infoBuilder =>
                        {
                            infoBuilder.OpenComponent<Heading>(64);
                            infoBuilder.AddComponentParameter(65, "Size", HeadingSize.Is5);
                            infoBuilder.AddAttribute(66, "ChildContent", (RenderFragment)(headingBuilder =>
                                headingBuilder.AddContent(67, context.File.Name)));
                            infoBuilder.CloseComponent();
                            infoBuilder.OpenComponent<Paragraph>(69);
                            infoBuilder.AddAttribute(70, "ChildContent", (RenderFragment)(paragraphBuilder =>
                                paragraphBuilder.AddContent(71, FilePicker.GetFileSizeReadable(context.File))));
                            infoBuilder.CloseComponent();
                        }));
                        rowBuilder.CloseComponent();

                        rowBuilder.OpenComponent<Div>(73);
                        rowBuilder.AddAttribute(74, "ChildContent", (RenderFragment)(statusBuilder =>
                        {
                            // Maps each upload status to an icon and colour. Error and Aborted
                            // both use the danger colour with different icons, and any other
                            // status shows no icon.
                            if (context.File.Status == FileEntryStatus.Ready)
                            {
                                statusBuilder.OpenComponent<Icon>(75);
                                statusBuilder.AddComponentParameter(76, "TextColor", TextColor.Primary);
                                statusBuilder.AddComponentParameter(77, "Name", IconName.FileUpload);
                                statusBuilder.CloseComponent();
                            }
                            else if (context.File.Status == FileEntryStatus.Uploading)
                            {
                                statusBuilder.OpenComponent<Icon>(78);
                                statusBuilder.AddComponentParameter(79, "TextColor", TextColor.Warning);
                                statusBuilder.AddComponentParameter(80, "Name", IconName.Bolt);
                                statusBuilder.CloseComponent();
                            }
                            else if (context.File.Status == FileEntryStatus.Uploaded)
                            {
                                statusBuilder.OpenComponent<Icon>(81);
                                statusBuilder.AddComponentParameter(82, "TextColor", TextColor.Success);
                                statusBuilder.AddComponentParameter(83, "Name", IconName.CheckCircle);
                                statusBuilder.CloseComponent();
                            }
                            else if (context.File.Status == FileEntryStatus.Error)
                            {
                                statusBuilder.OpenComponent<Icon>(84);
                                statusBuilder.AddComponentParameter(85, "TextColor", TextColor.Danger);
                                statusBuilder.AddComponentParameter(86, "Name", IconName.TimesCircle);
                                statusBuilder.CloseComponent();
                            }
                            else if (context.File.Status == FileEntryStatus.Aborted)
                            {
                                statusBuilder.OpenComponent<Icon>(87);
                                statusBuilder.AddComponentParameter(88, "TextColor", TextColor.Danger);
                                statusBuilder.AddComponentParameter(89, "Name", IconName.Ban);
                                statusBuilder.CloseComponent();
                            }
                        }));
                        rowBuilder.CloseComponent();
                    }));
                    fileBuilder.CloseComponent();

                    fileBuilder.OpenComponent<Divider>(91);
                    fileBuilder.AddComponentParameter(92, "Margin", Margin.Is0);
                    fileBuilder.CloseComponent();
                }));
                builder.AddAttribute(93, "ButtonsTemplate", (RenderFragment<FilePickerButtonsContext>)(context => buttonsBuilder =>
                {
                    buttonsBuilder.OpenComponent<Progress>(94);
                    // Reads progress from the captured picker. Before the capture has happened,
                    // the reference is null and the Progress component receives a null value.
                    buttonsBuilder.AddComponentParameter(95, "Value", this.filePickerCertificate?.GetProgressPercentage());
                    buttonsBuilder.CloseComponent();

                    buttonsBuilder.OpenComponent<Divider>(97);
                    buttonsBuilder.CloseComponent();

                    buttonsBuilder.OpenComponent<Buttons>(99);
                    buttonsBuilder.AddAttribute(100, "ChildContent", (RenderFragment)(groupBuilder =>
                    {
                        groupBuilder.OpenComponent<Button>(101);
                        groupBuilder.AddComponentParameter(102, "Color", Color.Danger);
                        // Clear and Upload come from the context the picker provides. Upload
                        // starts the picker's upload, which raises the Upload callback wired to
                        // OnFileUpload.
                        groupBuilder.AddComponentParameter(103, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, context.Clear));
                        groupBuilder.AddAttribute(104, "ChildContent", (RenderFragment)(clearBuilder =>
                        {
                            clearBuilder.OpenComponent<Icon>(105);
                            clearBuilder.AddComponentParameter(106, "Name", IconName.Delete);
                            clearBuilder.CloseComponent();
                            clearBuilder.AddContent(107, Configuration.UploadClearList);
                        }));
                        groupBuilder.CloseComponent();

                        groupBuilder.OpenComponent<Button>(109);
                        groupBuilder.AddComponentParameter(110, "Class", "btn-custom");
                        groupBuilder.AddComponentParameter(111, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, context.Upload));
                        groupBuilder.AddAttribute(112, "ChildContent", (RenderFragment)(uploadBuilder =>
                        {
                            uploadBuilder.OpenComponent<Icon>(113);
                            uploadBuilder.AddComponentParameter(114, "Name", IconName.FileUpload);
                            uploadBuilder.CloseComponent();
                            uploadBuilder.AddContent(115, Configuration.UploadFiles);
                        }));
                        groupBuilder.CloseComponent();
                    }));
                    buttonsBuilder.CloseComponent();
                }));
                // Blazor assigns the captured instance only after the component renders, which is
                // why the field is unusable during the first render.
                builder.AddComponentReferenceCapture(116, value => this.filePickerCertificate = (FilePicker)value);
                // Closes the FilePicker. The two CloseElement calls that follow close card-body
                // and then the uploadSection card.
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
