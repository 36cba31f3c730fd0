// Stand-in for Blazorise (not to be used: paid licence): the values the web interface names, and the
// Bootstrap and Line Awesome classes they stand for.
namespace Blazorise;

public enum Color { Primary, Secondary, Success, Danger, Warning, Info }

public enum TextColor { Primary, Success, Danger, Warning }

public enum HeadingSize { Is1 = 1, Is2, Is3, Is4, Is5, Is6 }

public enum IconName { FileUpload, Bolt, Frown, Times, Delete, CheckCircle, TimesCircle, Ban }

public enum Target { Blank }

public enum TextRole { Text }

public enum ValidationMode { Auto }

/// <summary>None until a field was validated, then Success or Error.</summary>
public enum ValidationStatus { None, Success, Error }

public enum FilePickerShowMode { List }

public enum FileEntryStatus { Ready, Uploading, Uploaded, Error, Aborted, ExceedsMaximumSize }

/// <summary>A CSS class given through a fluent value such as Flex.JustifyContent.Between.</summary>
public record FluentClass(string Class);

public static class Flex
{
    public static class JustifyContent
    {
        public static readonly FluentClass Between = new("d-flex justify-content-between");
    }
}

public static class Margin
{
    public static readonly FluentClass Is0 = new("m-0");
}

internal static class CssNames
{
    public static string Of(Color color) => color.ToString().ToLowerInvariant();

    public static string Of(TextColor color) => "text-" + color.ToString().ToLowerInvariant();

    public static string Of(IconName name) => name switch
    {
        IconName.FileUpload => "las la-file-upload",
        IconName.Bolt => "las la-bolt",
        IconName.Frown => "las la-frown",
        IconName.Times => "las la-times",
        IconName.Delete => "las la-trash",
        IconName.CheckCircle => "las la-check-circle",
        IconName.TimesCircle => "las la-times-circle",
        _ => "las la-ban",
    };
}
