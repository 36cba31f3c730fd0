namespace SolbeLor.Embedded.WebInterface.Components;

/// <summary>
/// The log files the log viewer offers (file name and shown name) and the one selected.
/// </summary>
public class LogFilesSelectionHelper
{
    public string SelectedId { get; set; } = string.Empty;

    public List<(string Key, string Value)> Files { get; set; } = [];
}
