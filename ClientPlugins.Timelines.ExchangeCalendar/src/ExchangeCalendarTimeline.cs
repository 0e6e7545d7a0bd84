/*
 * Exchange calendar timeline that keeps its settings in the inherited Properties dictionary, keyed
 * by property name. Each getter returns the stored value or the type's default through
 * GetPropertyValueOrDefault, and each setter overwrites that key. The importer reads AccessToken
 * to choose the token path and looks up the Password and UserName keys directly.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;


namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    public int Color
    {
        get { return GetPropertyValueOrDefault<int>("Color"); }
        set { Properties["Color"] = value; }
    }

    /// <summary>
    /// Null when no token is stored; the importer then throws unless legacy credentials are
    /// present.
    /// </summary>
    public string? AccessToken
    {
        get { return GetPropertyValueOrDefault<string>("AccessToken"); }
        set { Properties["AccessToken"] = value; }
    }

    /// <summary>
    /// The token cache is stored as an int array, and SerializedTokenCacheFormat is kept alongside
    /// it.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get { return GetPropertyValueOrDefault<int[]>("SerializedTokenCache"); }
        set { Properties["SerializedTokenCache"] = value; }
    }

    /// <summary>
    /// Kept as a string, not a DateTime, so any parsing is left to the code that reads it.
    /// </summary>
    public string ValidUntilUtc
    {
        get { return GetPropertyValueOrDefault<string>("ValidUntilUtc"); }
        set { Properties["ValidUntilUtc"] = value; }
    }

    public string SerializedTokenCacheFormat
    {
        get { return GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat"); }
        set { Properties["SerializedTokenCacheFormat"] = value; }
    }

    public string ExchangeCalendarId
    {
        get
        {
            return GetPropertyValueOrDefault<string>("ExchangeCalendarId");
        }
        set { Properties["ExchangeCalendarId"] = value; }
    }

    /// <summary>
    /// Passes every argument to the base Timeline without adding any setup.
    /// </summary>
    public ExchangeCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string>? getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
