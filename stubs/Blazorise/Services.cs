// Stand-in for Blazorise, Blazorise.Bootstrap5 and Blazorise.Icons.FontAwesome (not to be used: paid
// licence): registration, the notification service and the string extension the web interface calls.
using Microsoft.Extensions.DependencyInjection;

namespace Blazorise
{
    /// <summary>Options of the components. Immediate: text inputs report every key stroke, else only on change.</summary>
    public class BlazoriseOptions
    {
        public bool Immediate { get; set; } = true;
    }

    public static class Config
    {
        /// <summary>Registers the options and the notification service of each circuit.</summary>
        public static IServiceCollection AddBlazorise(this IServiceCollection services, Action<BlazoriseOptions> configure)
        {
            var options = new BlazoriseOptions();
            configure(options);
            services.AddSingleton(options);
            services.AddScoped<NotificationService>();
            services.AddScoped<INotificationService>(provider => provider.GetRequiredService<NotificationService>());
            return services;
        }
    }

    /// <summary>Shows a message as a toast of the NotificationProvider of the same circuit.</summary>
    public interface INotificationService
    {
        Task Info(string message, string? title = null);

        Task Success(string message, string? title = null);

        Task Warning(string message, string? title = null);

        Task Error(string message, string? title = null);
    }

    /// <summary>One message: its text, title and Bootstrap colour.</summary>
    public record NotificationMessage(string Message, string? Title, Color Color);

    public class NotificationService : INotificationService
    {
        /// <summary>Raised for each message; the NotificationProvider shows it.</summary>
        public event Func<NotificationMessage, Task>? Notified;

        public Task Info(string message, string? title = null) => Notify(new(message, title, Color.Info));

        public Task Success(string message, string? title = null) => Notify(new(message, title, Color.Success));

        public Task Warning(string message, string? title = null) => Notify(new(message, title, Color.Warning));

        public Task Error(string message, string? title = null) => Notify(new(message, title, Color.Danger));

        private Task Notify(NotificationMessage message) => Notified?.Invoke(message) ?? Task.CompletedTask;
    }
}

namespace Blazorise.Bootstrap5
{
    public static class Config
    {
        /// <summary>The components render Bootstrap 5 classes already; nothing to register.</summary>
        public static IServiceCollection AddBootstrap5Providers(this IServiceCollection services) => services;
    }
}

namespace Blazorise.Icons.FontAwesome
{
    public static class Config
    {
        /// <summary>Icons are Line Awesome classes (wwwroot of the web interface); nothing to register.</summary>
        public static IServiceCollection AddFontAwesomeIcons(this IServiceCollection services) => services;
    }
}

namespace Blazorise.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);
    }
}
