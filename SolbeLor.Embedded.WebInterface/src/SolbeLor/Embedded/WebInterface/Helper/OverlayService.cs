using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// CSS display value of the loading overlay of one browser page: "flex" shows it, "none" hides
/// it. The main layout renders again on each change.
/// </summary>
public class OverlayService : INotifyPropertyChanged
{
    private string overlay = "flex";

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Overlay
    {
        get => overlay;
        set
        {
            if (overlay == value)
            {
                return;
            }

            overlay = value;
            OnPropertyChanged();
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
