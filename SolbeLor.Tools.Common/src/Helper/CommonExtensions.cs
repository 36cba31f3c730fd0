#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Numerics;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Tools.Common.Helper;

public static class CommonExtensions
{
    private static readonly EventLoopScheduler Scheduler = new(ts => new Thread(ts) {IsBackground = true, Name = "BufferWhenAvailable"});
	public static readonly double Sqrt2Times2 = (Math.Sqrt(2) * 2);

#if DEBUG
	public static bool IsDebug => true;
#else
	public static bool IsDebug => false;
#endif

	private static Version assemblyVersion;

	public static Version GetAssemblyVersion()
	{
	    if (assemblyVersion != null)
	    {
	        return assemblyVersion;
	    }

	    var assembly = Assembly.GetExecutingAssembly();

	    var myVersion = assembly.GetName().Version;

	    assemblyVersion = myVersion;

	    return assemblyVersion;
	}

    private static string assemblyTitle;
    public static string GetAssemblyTitle()
	{
        if (!string.IsNullOrWhiteSpace(assemblyTitle))
        {
            return assemblyTitle;
        }

        try
        {
            var ass = Assembly.GetEntryAssembly() ?? typeof(CommonExtensions).Assembly;
            assemblyTitle = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(ass, typeof(AssemblyTitleAttribute), false))?.Title;
            return assemblyTitle;
        }
        catch (Exception exp)
        {
            Log.Write(() => exp.Message);

            assemblyTitle = "SolbeLor";
            return assemblyTitle;
        }
	}

	public static (int, int, int, int, int) SplitRevision(this Version version)
	{
		Stack<int> stack = new(5);
		var rev = version.Revision;
		
		do
		{
			stack.Push(rev % 10);
			rev /= 10;
		} while (rev != 0);

		while (stack.Count < 5)
		{
			stack.Push(0);
		}

		var revisions = stack.ToArray();

		var one = revisions[0];
		var two = revisions[1];
		var three = revisions[2];
		var four = revisions[3];
		var five = revisions[4];

		return (one, two, three, four, five);
	}

	public static async Task<bool> WaitUntilAsync(Func<bool> isTrue, int timeout = 250, int interval = 10)
	{
        using var cts = new CancellationTokenSource(timeout);

        while (!isTrue() && !cts.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, cts.Token).ConfigureAwait(false);
            }
            catch (TaskCanceledException exp)
            {
                Log.Write(() => exp.Message);
            }
        }

        return isTrue();
	}

    public static bool WaitUntil(Func<bool> isTrue, int timeout = 250, int interval = 1)
    {
        using var cts = new CancellationTokenSource(timeout);

        while (!isTrue() && !cts.IsCancellationRequested)
        {
            Thread.Sleep(interval);
        }

        return isTrue();
    }
    
    public static bool WaitUntil(Func<bool> isTrue, CancellationToken cancellationToken, int timeout = 250, int interval = 1)
    {
        using var cts = new CancellationTokenSource(timeout);

        while (!isTrue() && !cancellationToken.IsCancellationRequested && !cts.IsCancellationRequested)
        {
            Thread.Sleep(interval);
        }

        return isTrue();
    }

    public static double Log10(this double value) => Math.Log10(value);

    public static double Pow10(this double value) => Math.Pow(10.0, value);

    public static double Interpolate(this double x, double x0, double x1, double y0, double y1)
    {
        return (y0+(y1-y0)/(x1-x0)*(x-x0));
    }

    public static double Interpolate(this double x, double x0, double x1, bool xLog, double y0, double y1, bool yLog)
    {
        if (xLog)
        {
            x = x.Log10();
            x0 = x0.Log10();
            x1 = x1.Log10();
        }

        if (yLog)
        {
            y0 = y0.Log10();
            y1 = y1.Log10();
        }

        var interpolatedValue = Interpolate(x, x0, x1, y0, y1);
        return !yLog ? interpolatedValue : interpolatedValue.Pow10();
    }

    public static double kHz(this int frequency) => frequency * 1e3;
    public static double kHz(this double frequency) => frequency * 1e3;
    public static double MHz(this int frequency) => frequency * 1e6;
    public static double MHz(this double frequency) => frequency * 1e6;
    public static double GHz(this int frequency) => frequency * 1e9;
    public static double GHz(this double frequency) => frequency * 1e9;
    
    public static double mV(this int voltage) => voltage *1e-3;
    public static double mV(this double voltage) => voltage *1e-3;

    public static double ToVrms(this double vpp) => vpp / Sqrt2Times2;

    public static double ToDBm(this double vpp) => 10*Math.Log10(Math.Pow(vpp, 2)/((50+50)*2*2.0)*1.0/1e-3);

    public static double ToVpp(this double dBm) => Math.Sqrt(Math.Pow(10, dBm/10)*((50+50)*2*2)*1e-3);

    public static double ToAbs(this Complex complex) => Math.Sqrt((complex.Real*complex.Real)+(complex.Imaginary*complex.Imaginary));

    public static double ToAbsDb(this Complex complex) => 20*Math.Log10(complex.ToAbs());

    public static double ToDegree(this Complex complex) => complex.Phase*180/Math.PI;

	public static T GetAttribute<T>(this ICustomAttributeProvider provider) where T : Attribute
	{
		var attributes = provider.GetCustomAttributes(typeof(T), true);
		return attributes.Length == 0 ? null : attributes[0] as T;
	}

    public static T GetAttribute<T>(this Enum element) where T : Attribute
	{
		var type = element.GetType();
		var info = type.GetMember(element.ToString()).FirstOrDefault();
		return info?.GetAttribute<T>()!;
	}

	public static bool HasAttribute<T>(this Enum element) where T : Attribute
    {
	    return element.GetAttribute<T>() != null;
    }

	public static string GetFriendlyName(this Enum element)
	{
		var friendlyName = element?.GetAttribute<DisplayAttribute>()?.GetName();
		return friendlyName ?? element?.ToString();
	}

	public static string GetRecursiveFullName<T>() => typeof(T).GetRecursiveFullName();
	public static string GetRecursiveFullName(this Type type)
	{
		if (!type.IsGenericType)
		{
			return type.FullName;
		}

		var genericArgumentNames = type.GenericTypeArguments.Select(GetRecursiveFullName);
		
		return $"{type.Namespace}.{type.Name}[{string.Join(",", genericArgumentNames)}]";
	}

	public static string GetFriendlyName(this Type type)
	{
		var sb = new StringBuilder(type.Name);

		if (!type.IsGenericType)
		{
			return sb.ToString();
		}

		var iBacktick = type.Name.IndexOf('`');

		if (iBacktick > 0)
		{
			sb = sb.Remove(iBacktick, sb.Length - iBacktick);
		}

		sb.Append('<');

		var genericArguments = type.GetGenericArguments();
		
		for (var i = 0; i < genericArguments.Length; i++)
		{
			var typeParamName = genericArguments[i].Name;
			sb.Append(i == 0 ? typeParamName : "," + typeParamName);
		}

		sb.Append('>');

		return sb.ToString();
	}

	public static string GetFriendlyName<TEventArgs>(this GlobalEventHandler<TEventArgs> handler)
	{
		return handler?.Subscriber?.GetType().GetFriendlyName() ?? string.Empty;
	}

	public static string[] EscapeIfNecessary(this string[] source)
	{
		var newArgs = new string[source.Length];

		for (var i = 0; i < source.Length; i++)
		{
			newArgs[i] = source[i].Contains(' ') ? "\"" + source[i] + "\"" : source[i];
		}

		return newArgs;
	}

	public static IObservable<IList<TSource>> BufferWhenAvailable<TSource>(this IObservable<TSource> source, TimeSpan threshold)
    {
		return source
			.Buffer(threshold)
			.Where(list => list.Count > 0)
			.ObserveOn(Scheduler);
    }

	public static void ShutDown() => Scheduler.Dispose();

	public static void UpdateProperty<T>(this object obj, T value, ref T backingField, PropertyChangedEventHandler handler)
		where T : class, INotifyPropertyChanged
	{
		if (value == backingField)
		{
			return;
		}

		if (backingField != null)
		{
			backingField.PropertyChanged -= handler;
		}

		backingField = value;

		if (value != null)
		{
			value.PropertyChanged += handler;
		}
	}

	public static void UpdateProperty<T>(this object obj, ObservableCollection<T> value, ref ObservableCollection<T> backingField,
		NotifyCollectionChangedEventHandler collectionHandler)
	{
		if (value == backingField)
		{
			return;
		}

		if (backingField != null)
		{
			backingField.CollectionChanged -= collectionHandler;
		}

		backingField = value;

		if (value != null)
		{
			backingField.CollectionChanged += collectionHandler;
		}
	}

	public static void UpdateProperty<T>(this object obj, ObservableCollection<T> value, ref ObservableCollection<T> backingField,
		NotifyCollectionChangedEventHandler collectionHandler, PropertyChangedEventHandler handler)
		where T : class, INotifyPropertyChanged
	{
		if (value == backingField)
		{
			return;
		}

		if (backingField != null)
		{
			backingField.CollectionChanged -= collectionHandler;

			foreach (var item in backingField)
			{
				item.PropertyChanged -= handler;
			}
		}

		backingField = value;

		if (value == null)
		{
			return;
		}

		backingField.CollectionChanged += collectionHandler;
		foreach (var item in backingField)
		{
			item.PropertyChanged += handler;
		}
	}
	public static void OnPropertyCollectionChanged<T>(this object obj, NotifyCollectionChangedEventArgs e
		, PropertyChangedEventHandler handler)
		where T : class, INotifyPropertyChanged
	{
		switch (e.Action)
		{
			case NotifyCollectionChangedAction.Add:
				foreach (var item in e.NewItems.OrEmptyIfNull().OfType<T>())
				{
					item.PropertyChanged += handler;
				}

				break;
			case NotifyCollectionChangedAction.Remove:
				foreach (var item in e.OldItems.OrEmptyIfNull().OfType<T>())
				{
					item.PropertyChanged -= handler;
				}

				break;
			case NotifyCollectionChangedAction.Replace:
				foreach (var item in e.OldItems.OrEmptyIfNull().OfType<T>())
				{
					item.PropertyChanged -= handler;
				}

				foreach (var item in e.NewItems.OrEmptyIfNull().OfType<T>())
				{
					item.PropertyChanged += handler;
				}

				break;
			case NotifyCollectionChangedAction.Reset:
				foreach (var item in e.OldItems.OrEmptyIfNull().OfType<T>())
				{
					item.PropertyChanged -= handler;
				}

				foreach (var item in e.NewItems.OrEmptyIfNull().OfType<T>())
				{
					item.PropertyChanged += handler;
				}

				break;
			case NotifyCollectionChangedAction.Move:
				break;
			default:
				break;
		}
	}

	public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> source) => source ?? Array.Empty<T>();

	public static System.Collections.IList OrEmptyIfNull(this System.Collections.IList source) => source ?? Array.Empty<object>();
}
