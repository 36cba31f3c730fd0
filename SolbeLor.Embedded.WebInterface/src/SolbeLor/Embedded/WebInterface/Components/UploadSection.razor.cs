/*
 * Renders the firmware upload section and runs the upload-and-install flow. The user picks one
 * bundle file in a Blazorise FilePicker. OnFileUpload copies it into the upload folder and raises
 * the installation-start global event with its path. Progress and completion arrive on two other
 * global events, whose handlers append lines to UploadInfoText and re-render. On success the data
 * partition is formatted and a reboot is run; on either outcome the stored bundle is deleted. At
 * initialization the component also requests the slot states of partitions A and B, which a
 * response handler writes into the partition fields shown in an accordion.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Blazorise;

using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Rauc;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Events;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.WebInterface.Components;

public class UploadSection : ComponentBase, IDisposable, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Carries the full path of the stored bundle to whoever installs it; it is only raised here,
    /// never subscribed, so Dispose has nothing to detach for it.
    /// </summary>
    private readonly GlobalSystemEvent<string> installationStartEvent = new(CommonBodeDefinitions.UpdateWatcherInstallationStartEventId);
    /// <summary>
    /// Subscribed in OnInitializedAsync and detached in Dispose(true); together with
    /// installationDoneEvent it is how installation results come back to this component.
    /// </summary>
    private readonly GlobalSystemEvent<RaucInstallationProgress> installationProgressEvent = new(CommonBodeDefinitions.UpdateWatcherInstallationStepEventId);
    private readonly GlobalSystemEvent<RaucInstallationCompleted> installationDoneEvent = new(CommonBodeDefinitions.UpdateWatcherInstallationDoneEventId);

    /// <summary>
    /// Bound to the partition Collapse's Visible parameter; the slot state response handler sets it
    /// to true again after filling the fields.
    /// </summary>
    private bool PartitionStatusVisible { get; set; } = true;

    /// <summary>
    /// Removes the d-none class from the information card; it becomes true only after a bundle has
    /// been copied successfully.
    /// </summary>
    private bool UploadInformationVisible { get; set; }

    /// <summary>
    /// Disables both the Clear and Upload buttons while OnFileUpload runs; the finally block resets
    /// it even when the upload fails.
    /// </summary>
    private bool UploadInProgress { get; set; }

    /// <summary>
    /// Accumulated log shown in the pre block; progress, success and error lines are each appended
    /// with a newline, so the full history stays visible.
    /// </summary>
    private string UploadInfoText { get; set; } = string.Empty;

    /// <summary>
    /// The six partition fields are written by the slot state response handler and read by
    /// RenderPartitionStatus when formatting the status text.
    /// </summary>
    private string PartitionVersionA { get; set; } = string.Empty;
    private string PartitionDateA { get; set; } = string.Empty;
    private string PartitionStateA { get; set; } = string.Empty;

    private string PartitionVersionB { get; set; } = string.Empty;
    private string PartitionDateB { get; set; } = string.Empty;
    private string PartitionStateB { get; set; } = string.Empty;

    /// <summary>
    /// Path of the bundle on disk, shared between OnFileUpload, which sets it, and
    /// InstallationCompletedEventRaised, which deletes that file and resets this to empty; empty
    /// means no stored bundle.
    /// </summary>
    private string FilenameOfBundleFile { get; set; } = string.Empty;

    /// <summary>
    /// Used both as the picker's MaxFileSize parameter and as the read limit passed to
    /// OpenReadStream.
    /// </summary>
    private const long MaxFileSize = 500000000;

    /// <summary>
    /// Set through AddComponentReferenceCapture during rendering, so it is null until the picker
    /// has first rendered; RenderUploadButtons uses ?. for that reason.
    /// </summary>
    private FilePicker? filePickerCustom;

    [Inject]
    private INotificationService NotificationService { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only explicit disposal detaches the handlers; the finalizer path has no unmanaged state
        // to release.
        if (!disposing)
        {
            return;
        }

        // Without this, the global events would keep calling into a component that is no longer
        // rendered.
        this.installationProgressEvent.Raised -= this.InstallationProgressEventRaised;
        this.installationDoneEvent.Raised -= this.InstallationCompletedEventRaised;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when no name is passed.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    protected override async Task OnInitializedAsync()
    {
        // Handlers are attached here, when injected services are already set, because the
        // completion handler needs NotificationService and NavigationManager.
        this.installationProgressEvent.Raised += this.InstallationProgressEventRaised;
        this.installationDoneEvent.Raised += this.InstallationCompletedEventRaised;

        // ConfigureAwait(false) is acceptable here because nothing after the await touches
        // component state; UI updates go through InvokeAsync.
        await this.UpdateRaucStatusAsync().ConfigureAwait(false);
    }

    private void InstallationProgressEventRaised(object? sender, RaucInstallationProgress progress)
    {
        // The localized template receives, in this order, the percentage, the message and the
        // nesting depth.
        string progressText = string.Format(Configuration.FirmwareUpdateProgress_, progress.Percentage, progress.Message, progress.NestingDepth);
        Log.Write(() => progressText);

        this.UploadInfoText += progressText + Environment.NewLine;

        // The event can be raised off the renderer's thread; InvokeAsync moves StateHasChanged
        // onto the component's dispatcher. The returned task is not awaited because the handler is
        // void.
        this.InvokeAsync(this.StateHasChanged).ConfigureAwait(false);
    }

    private void InstallationCompletedEventRaised(object? sender, RaucInstallationCompleted status)
    {
        // A status of 0 is success; any other value takes the error branch, which includes the
        // status code in the message.
        if (status.Status == 0)
        {
            Log.Write(() => Configuration.FirmwareUpdateFinished);
            this.UploadInfoText += Configuration.FirmwareUpdateFinished + Environment.NewLine;

            // The data partition is formatted before the user is notified and before the reboot.
            FormatDataPartition.Execute();

            // Re-render first so the finished line is shown before the notification and reboot.
            this.InvokeAsync(this.StateHasChanged).ConfigureAwait(false);
            this.NotificationService.Info(Configuration.FirmwareUpdateFinished, Configuration.FirmwareUpdateOk);

            Helper.RebootHelper rebootHelper = new Helper.RebootHelper(this.NavigationManager, this.NotificationService);
            // The handler waits synchronously for the reboot helper, so the bundle deletion below
            // runs only after ExecuteRebootAsync has completed.
            rebootHelper.ExecuteRebootAsync().GetAwaiter().GetResult();
        }
        else
        {
            // The template receives the error message first and the numeric status second.
            string errorMessage = string.Format(Configuration.FirmwareUpdateError_, status.ErrorMessage, status.Status);
            Log.Write(() => errorMessage);
            this.UploadInfoText += errorMessage + Environment.NewLine;

            this.InvokeAsync(this.StateHasChanged).ConfigureAwait(false);
            this.NotificationService.Error(errorMessage, Configuration.FirmwareUpdateError);
        }

        // This runs on both branches and removes the uploaded bundle. The path is then cleared, so
        // a later completion event with no new upload finds an empty name and skips File.Delete.
        if (!string.IsNullOrEmpty(this.FilenameOfBundleFile))
        {
            File.Delete(this.FilenameOfBundleFile);
        }
        this.FilenameOfBundleFile = string.Empty;
    }

    private async Task OnFileUpload(FileUploadEventArgs e)
    {
        try
        {
            this.UploadInProgress = true;
            // GetFileName drops any directory part of the browser-supplied name, so the file can
            // land only directly in the upload folder. An empty name, "." or ".." is rejected
            // because combined with the folder it would name the folder itself or its parent.
            string bundleFileName = Path.GetFileName(e.File.Name);
            if (string.IsNullOrEmpty(bundleFileName) || bundleFileName == "." || bundleFileName == "..")
            {
                throw new ArgumentException("Invalid bundle file name.", nameof(e));
            }

            // FileMode.Create below overwrites any earlier bundle with the same name.
            this.FilenameOfBundleFile = Path.Combine(CommonBodeDefinitions.PathToUploadFolder, bundleFileName);

            // Both streams are disposed before the start event is raised, so the file is complete
            // and closed when its path is handed on.
            await using (FileStream fs = File.Open(this.FilenameOfBundleFile, FileMode.Create))
            {
                await using (Stream bundleFileStream = e.File.OpenReadStream(MaxFileSize))
                {
                    await bundleFileStream.CopyToAsync(fs);
                }
            }

            this.UploadInformationVisible = true;
            // Only the path travels on the event; the install outcome comes back through
            // installationProgressEvent and installationDoneEvent.
            this.installationStartEvent.Raise(this.FilenameOfBundleFile);
        }
        catch (Exception exc)
        {
            // Any failure, including an invalid name or a copy error, is only logged.
            // UploadInformationVisible stays false and no start event is raised.
            Log.Write(() => string.Format(LogMessages.LogError_FileUpload, exc.Message));
        }
        finally
        {
            // The finally block re-enables the buttons and re-renders whether the upload succeeded
            // or not; unlike the event handlers, this InvokeAsync is awaited.
            this.UploadInProgress = false;
            await this.InvokeAsync(this.StateHasChanged).ConfigureAwait(false);
        }
    }

    private async Task UpdateRaucStatusAsync()
    {
        // The returned task completes once the request has been raised, not when the answer
        // arrives; the response handler fills the fields later and triggers its own render.
        await Task.Run(() =>
        {
            // A new response event object is created for each call, and its handler copies slot A
            // and slot B values into the partition fields.
            GlobalSystemEvent<RaucSlotstate> getStateHandler = new GlobalSystemEvent<RaucSlotstate>(CommonBodeDefinitions.UpdateWatcherGetSlotStatesResponseEvent);
            getStateHandler.Raised += (_, raucSlotstate) =>
            {
                this.PartitionDateA = raucSlotstate.SlotAInstallationTimestamp;
                this.PartitionVersionA = raucSlotstate.SlotAversion;
                this.PartitionStateA = raucSlotstate.SlotAstate;
                this.PartitionDateB = raucSlotstate.SlotBInstallationTimestamp;
                this.PartitionVersionB = raucSlotstate.SlotBversion;
                this.PartitionStateB = raucSlotstate.SlotBstate;
                this.PartitionStatusVisible = true;

                // Marshalled through InvokeAsync because the response can arrive on any thread.
                this.InvokeAsync(this.StateHasChanged).ConfigureAwait(false);
            };

            // The request is raised only after the response handler is attached, so an immediate
            // reply is not missed.
            GlobalSystemEvent requestStateHandler = new GlobalSystemEvent(CommonBodeDefinitions.UpdateWatcherGetSlotStatesEvent);
            requestStateHandler.Raise();
        });
    }

    /// <summary>
    /// The render tree is built by hand. Each call site uses a fixed literal sequence number so the
    /// diffing algorithm can match frames between renders. Groups start at 0, 10, 20, 30, 50 and 60
    /// to leave room between them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-12 normal-div");
        builder.OpenElement(2, "h4");
        builder.AddMarkupContent(3, "<span class=\"las la-download heading-section-icon\"></span>\n");
        builder.AddContent(4, Configuration.UploadSectionHeader);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "id", "uploadSection");
        builder.AddAttribute(12, "class", "card col-12 custom-card-info");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-body");

        builder.OpenElement(15, "h5");
        builder.AddAttribute(16, "id", "UploadSectionHeaderHeaderText");
        builder.AddAttribute(17, "class", "card-title mb-4");
        builder.AddContent(18, Configuration.UploadNewFirmware);
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-sm");
        builder.AddContent(22, Configuration.FirmwareUpdateTextPart1);
        builder.AddMarkupContent(23, "\n");
        builder.OpenComponent<Link>(24);
        builder.AddComponentParameter(25, "To", Configuration.FirmwareUpdateLink);
        builder.AddComponentParameter(26, "Target", Target.Blank);
        // The link text is built in its own fragment, whose builder numbers its frames from 0
        // independently of the outer sequence.
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(linkBuilder => linkBuilder.AddContent(0, Configuration.FirmwareUpdateLinkText)));
        builder.CloseComponent();
        builder.AddMarkupContent(28, ".<br>\n");
        builder.AddContent(29, Configuration.FirmwareUpdateTextPart2);
        builder.CloseElement();

        builder.AddMarkupContent(30, "<div class=\"col-sm\"><hr></div>\n");

        builder.OpenComponent<FilePicker>(31);
        builder.AddComponentParameter(32, "Filter", CommonBodeDefinitions.UploadBundleFileFilter);
        // Created with this as receiver, so after OnFileUpload finishes Blazor also re-renders
        // this component.
        builder.AddComponentParameter(33, "Upload", EventCallback.Factory.Create<FileUploadEventArgs>(this, this.OnFileUpload));
        builder.AddComponentParameter(34, "ShowMode", FilePickerShowMode.List);
        builder.AddComponentParameter(35, "MaxFileSize", MaxFileSize);
        builder.AddComponentParameter(36, "Multiple", false);
        // Both templates are methods that return a RenderFragment for each file or button context
        // supplied by the picker.
        builder.AddComponentParameter(37, "FileTemplate", new RenderFragment<FilePickerFileContext>(this.RenderFileEntry));
        builder.AddComponentParameter(38, "ButtonsTemplate", new RenderFragment<FilePickerButtonsContext>(this.RenderUploadButtons));
        builder.AddComponentReferenceCapture(39, value => this.filePickerCustom = (FilePicker)value);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "id", "uploadInformation");
        // Appends d-none until the first successful upload, so the card stays in the markup but is
        // hidden.
        builder.AddAttribute(52, "class", "card col-12 custom-card-info " + (this.UploadInformationVisible ? string.Empty : "d-none"));
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "card-body-info");
        builder.OpenElement(55, "pre");
        builder.AddAttribute(56, "class", "scroll-container");
        builder.AddContent(57, this.UploadInfoText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<Accordion>(60);
        builder.AddComponentParameter(61, "Class", "card col-12");
        // The method group is cast to RenderFragment; it runs on every render and reads the
        // current partition fields.
        builder.AddComponentParameter(62, "ChildContent", (RenderFragment)this.RenderPartitionStatus);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each nested ChildContent lambda gets its own builder, which is why sequence numbers restart
    /// at 0 inside each level.
    /// </summary>
    private RenderFragment RenderFileEntry(FilePickerFileContext context) => builder =>
    {
        builder.OpenComponent<Div>(0);
        builder.AddComponentParameter(1, "Flex", Flex.JustifyContent.Between);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(rowBuilder =>
        {
            rowBuilder.OpenComponent<Div>(0);
            rowBuilder.AddComponentParameter(1, "ChildContent", (RenderFragment)(infoBuilder =>
            {
                infoBuilder.OpenComponent<Heading>(0);
                infoBuilder.AddComponentParameter(1, "Size", HeadingSize.Is5);
                infoBuilder.AddComponentParameter(2, "ChildContent", (RenderFragment)(headingBuilder => headingBuilder.AddContent(0, context.File.Name)));
                infoBuilder.CloseComponent();
                infoBuilder.OpenComponent<Paragraph>(3);
                // Shows the size as formatted by the picker's GetFileSizeReadable.
                infoBuilder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paragraphBuilder => paragraphBuilder.AddContent(0, FilePicker.GetFileSizeReadable(context.File))));
                infoBuilder.CloseComponent();
            }));
            rowBuilder.CloseComponent();

            rowBuilder.OpenComponent<Div>(2);
            // The icon is chosen from the file's current status each time the entry renders.
            rowBuilder.AddComponentParameter(3, "ChildContent", (RenderFragment)(statusBuilder => RenderFileStatusIcon(statusBuilder, context.File.Status)));
            rowBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Divider>(3);
        builder.AddComponentParameter(4, "Margin", Margin.Is0);
        builder.CloseComponent();
    };

    /// <summary>
    /// Only the four listed statuses produce an icon; any other status leaves the cell empty.
    /// </summary>
    private static void RenderFileStatusIcon(RenderTreeBuilder builder, FileEntryStatus status)
    {
        switch (status)
        {
            case FileEntryStatus.Ready:
                AddIcon(builder, TextColor.Primary, IconName.FileUpload);
                break;
            case FileEntryStatus.Uploading:
                AddIcon(builder, TextColor.Warning, IconName.Bolt);
                break;
            case FileEntryStatus.Error:
                AddIcon(builder, TextColor.Danger, IconName.Frown);
                break;
            case FileEntryStatus.ExceedsMaximumSize:
                AddIcon(builder, TextColor.Danger, IconName.Times);
                break;
        }
    }

    /// <summary>
    /// Always uses sequences 0 to 2; callers pass a fresh builder from a fragment, so these cannot
    /// collide.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, TextColor textColor, IconName iconName)
    {
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "TextColor", textColor);
        builder.AddComponentParameter(2, "Name", iconName);
        builder.CloseComponent();
    }

    private RenderFragment RenderUploadButtons(FilePickerButtonsContext context) => builder =>
    {
        builder.OpenComponent<Progress>(0);
        // Null before the picker reference is captured, and the picker's current percentage
        // afterwards; it is re-read whenever the button template renders.
        builder.AddComponentParameter(1, "Value", this.filePickerCustom?.GetProgressPercentage());
        builder.CloseComponent();

        builder.OpenComponent<Divider>(2);
        builder.CloseComponent();

        builder.OpenComponent<Buttons>(3);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(buttonsBuilder =>
        {
            buttonsBuilder.OpenComponent<Button>(0);
            buttonsBuilder.AddComponentParameter(1, "Color", Color.Danger);
            // Clear and Upload are the picker's own context actions. Upload starts the picker's
            // upload, which invokes the Upload callback registered in BuildRenderTree.
            buttonsBuilder.AddComponentParameter(2, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, context.Clear));
            // Both buttons follow UploadInProgress, so a second upload or a clear cannot start
            // while a copy is running.
            buttonsBuilder.AddComponentParameter(3, "Disabled", this.UploadInProgress);
            buttonsBuilder.AddComponentParameter(4, "ChildContent", (RenderFragment)(clearBuilder =>
            {
                clearBuilder.OpenComponent<Icon>(0);
                clearBuilder.AddComponentParameter(1, "Name", IconName.Delete);
                clearBuilder.CloseComponent();
                clearBuilder.AddContent(2, Configuration.UploadClearList);
            }));
            buttonsBuilder.CloseComponent();

            buttonsBuilder.AddMarkupContent(5, "\n");

            buttonsBuilder.OpenComponent<Button>(6);
            buttonsBuilder.AddComponentParameter(7, "Class", "btn-custom");
            buttonsBuilder.AddComponentParameter(8, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, context.Upload));
            buttonsBuilder.AddComponentParameter(9, "Disabled", this.UploadInProgress);
            buttonsBuilder.AddComponentParameter(10, "ChildContent", (RenderFragment)(uploadBuilder =>
            {
                uploadBuilder.OpenComponent<Icon>(0);
                uploadBuilder.AddComponentParameter(1, "Name", IconName.FileUpload);
                uploadBuilder.CloseComponent();
                uploadBuilder.AddContent(2, Configuration.UploadFiles);
            }));
            buttonsBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private void RenderPartitionStatus(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Collapse>(0);
        // Bound to PartitionStatusVisible, which the slot state response handler sets.
        builder.AddComponentParameter(1, "Visible", this.PartitionStatusVisible);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(collapseBuilder =>
        {
            collapseBuilder.OpenComponent<CollapseHeader>(0);
            collapseBuilder.AddComponentParameter(1, "ChildContent", (RenderFragment)(headerBuilder =>
            {
                headerBuilder.OpenComponent<Heading>(0);
                headerBuilder.AddComponentParameter(1, "ChildContent", (RenderFragment)(headingBuilder =>
                {
                    headingBuilder.OpenComponent<AccordionToggle>(0);
                    headingBuilder.AddComponentParameter(1, "ChildContent", (RenderFragment)(toggleBuilder => toggleBuilder.AddContent(0, Configuration.UploadPartitionStatusHeader)));
                    headingBuilder.CloseComponent();
                }));
                headerBuilder.CloseComponent();
            }));
            collapseBuilder.CloseComponent();

            collapseBuilder.OpenComponent<CollapseBody>(2);
            collapseBuilder.AddComponentParameter(3, "ChildContent", (RenderFragment)(bodyBuilder =>
            {
                // Partition A uses sequences 0–9 and partition B starts at 10. For example, B's
                // description span is 12 and its status span is 17, so the two blocks never share
                // a sequence number.
                AddPartitionInfo(
                    bodyBuilder,
                    0,
                    "partitionADscText",
                    Configuration.UploadPartitionADescription,
                    "partitionAStatus",
                    string.Format(Configuration.UploadPartitionAStatus, this.PartitionVersionA, this.PartitionDateA, this.PartitionStateA));
                AddPartitionInfo(
                    bodyBuilder,
                    10,
                    "partitionBDscText",
                    Configuration.UploadPartitionBDescription,
                    "partitionBStatus",
                    string.Format(Configuration.UploadPartitionBStatus, this.PartitionVersionB, this.PartitionDateB, this.PartitionStateB));
            }));
            collapseBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses frames from sequence up to sequence + 9, so consecutive calls in one builder must be at
    /// least 10 apart, as the caller's offsets of 0 and 10 are.
    /// </summary>
    private static void AddPartitionInfo(RenderTreeBuilder builder, int sequence, string descriptionId, string description, string statusId, string status)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "col-sm");
        builder.OpenElement(sequence + 2, "span");
        builder.AddAttribute(sequence + 3, "id", descriptionId);
        builder.AddAttribute(sequence + 4, "class", "panel-sub-head");
        builder.AddContent(sequence + 5, description);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 6, "\n");
        builder.OpenElement(sequence + 7, "span");
        builder.AddAttribute(sequence + 8, "id", statusId);
        builder.AddAttribute(sequence + 9, "class", "text-secondary");
        builder.AddContent(sequence + 9, status);
        builder.CloseElement();
        builder.CloseElement();
    }
}
