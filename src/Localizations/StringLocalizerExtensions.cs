/*
 * Registers a keyed string localizer bound to one resource type, and looks up texts with a
 * fallback to a default the caller supplies.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace OBSAVIK.Localizations;

public static class StringLocalizerExtensions
{
    /// <summary>
    /// The service key takes the form "OBSAVIK:StringLocalizer".
    /// </summary>
    public const string StringLocalizer = nameof(OBSAVIK) + ":" + nameof(StringLocalizer);

    public static IServiceCollection RegisterStringLocalizer<TLocalizationResource>(this IServiceCollection services)
    {
        services.AddKeyedSingleton(StringLocalizer, typeof(TLocalizationResource));
        // Each resolution of the keyed IStringLocalizer hands back the typed IStringLocalizer for
        // TLocalizationResource from the container.
        services.AddKeyedTransient<IStringLocalizer>(
            StringLocalizer,
            static (serviceProvider, _) => serviceProvider.GetRequiredService<IStringLocalizer<TLocalizationResource>>());

        return services;
    }

    public static string GetStringOrDefault(
        this IStringLocalizer localizer,
        string key,
        string defaultText,
        params object[] args)
    {
        if (localizer is null)
        {
            return args.Length > 0 ? string.Format(CultureInfo.CurrentCulture, defaultText, args) : defaultText;
        }

        var hasArguments = args.Length > 0;
        var result = hasArguments ? localizer[key, args] : localizer[key];

        // A value equal to its key also counts as missing. For example, key Greeting not found,
        // with default "Hi {0}" and args [3], returns "Hi 3".
        if (!result.ResourceNotFound && !string.Equals(result.Value, key, StringComparison.Ordinal))
        {
            return result.Value;
        }

        return hasArguments
            ? string.Format(CultureInfo.CurrentCulture, defaultText, args)
            : defaultText;
    }
}
