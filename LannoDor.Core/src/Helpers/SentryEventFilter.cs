/*
 * Hooks into Sentry's before-send and before-breadcrumb callbacks and runs outgoing text through
 * PiiSanitizer.SanitizeText. This covers exception values, the message and its formatted form, tag
 * values, string-valued contexts and breadcrumb messages. Events are changed in place and always
 * returned, so none is dropped.
 */
using LannoDor.Client.Helpers;
using Sentry;
using Sentry.Protocol;

namespace LannoDor.Core.Helpers;

public static class SentryEventFilter
{
    public static void ConfigureOptions(SentryOptions options)
    {
        options.SetBeforeSend(FilterEvent);
        options.SetBeforeBreadcrumb(FilterBreadcrumb);
    }

    internal static SentryEvent FilterEvent(SentryEvent sentryEvent)
    {
        ScrubExceptions(sentryEvent);
        ScrubMessage(sentryEvent);
        ScrubTags(sentryEvent);
        ScrubContexts(sentryEvent.Contexts);
        return sentryEvent;
    }

    internal static Breadcrumb FilterBreadcrumb(Breadcrumb breadcrumb)
    {
        if (string.IsNullOrEmpty(breadcrumb.Message))
        {
            return breadcrumb;
        }

        var sanitized = PiiSanitizer.SanitizeText(breadcrumb.Message);
        if (sanitized == breadcrumb.Message)
        {
            return breadcrumb;
        }

        // A changed message goes into a new Breadcrumb copying type, data, category and level; an
        // empty or unchanged message returns the original instance.
        return new Breadcrumb(
            message: sanitized,
            type: breadcrumb.Type,
            data: breadcrumb.Data,
            category: breadcrumb.Category,
            level: breadcrumb.Level);
    }

    private static void ScrubExceptions(SentryEvent sentryEvent)
    {
        if (sentryEvent.SentryExceptions is null)
        {
            return;
        }

        foreach (var exception in sentryEvent.SentryExceptions)
        {
            if (!string.IsNullOrEmpty(exception.Value))
            {
                exception.Value = PiiSanitizer.SanitizeText(exception.Value);
            }
        }
    }

    private static void ScrubMessage(SentryEvent sentryEvent)
    {
        if (sentryEvent.Message is null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(sentryEvent.Message.Message))
        {
            sentryEvent.Message.Message = PiiSanitizer.SanitizeText(sentryEvent.Message.Message);
        }

        if (!string.IsNullOrEmpty(sentryEvent.Message.Formatted))
        {
            sentryEvent.Message.Formatted = PiiSanitizer.SanitizeText(sentryEvent.Message.Formatted);
        }
    }

    private static void ScrubTags(SentryEvent sentryEvent)
    {
        // Changes are collected and applied after the loop, because SetTag during enumeration of
        // Tags would alter the collection being enumerated.
        var modifications = new List<KeyValuePair<string, string>>();
        foreach (var tag in sentryEvent.Tags)
        {
            var sanitized = PiiSanitizer.SanitizeText(tag.Value);
            if (sanitized != tag.Value)
            {
                modifications.Add(new KeyValuePair<string, string>(tag.Key, sanitized));
            }
        }

        foreach (var modification in modifications)
        {
            sentryEvent.SetTag(modification.Key, modification.Value);
        }
    }

    private static void ScrubContexts(SentryContexts contexts)
    {
        if (contexts is null)
        {
            return;
        }

        // Keys are copied so contexts can be written inside the loop; only string values are
        // sanitized, and other context objects pass through unchanged.
        var contextKeys = contexts.Keys.ToList();
        foreach (var key in contextKeys)
        {
            if (contexts[key] is string stringValue)
            {
                var sanitized = PiiSanitizer.SanitizeText(stringValue);
                if (sanitized != stringValue)
                {
                    contexts[key] = sanitized;
                }
            }
        }
    }
}
