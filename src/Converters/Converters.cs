/*
 * Value converters that turn view-model values into what bindings show: an inverted flag, a
 * positive-count flag, relative times, session readiness from balance and rate, funding hints and
 * per-minute rates. Shown money amounts go through Money.Format. InverseBoolConverter is the only
 * one that converts back; every other converter throws NotSupportedException from ConvertBack.
 */
using System.Globalization;

namespace Indigo.Converters;

public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a boxed true, null and non-bool values included, converts to true.
    /// ConvertBack applies the same inversion, so a two-way binding round-trips.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

public class IntGreaterThanZeroConverter : IValueConverter
{
    /// <summary>
    /// Null, non-int values, zero and negatives all give false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is int n && n > 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A point in time as "in 45 s", "3 min ago" and the like.</summary>
public class RelativeTimeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DateTimeOffset at)
            return "";
        // A positive span means the moment is still ahead. Duration drops the sign so one unit
        // choice serves both directions.
        var span = at - DateTimeOffset.UtcNow;
        var length = span.Duration();
        // Units truncate rather than round. For example, 59.9 s shows "59 s", 90 s shows "1 min",
        // and 3 h 59 min shows "3 h". Hours never roll over into days.
        var text = length.TotalSeconds < 60 ? $"{(int)length.TotalSeconds} s"
            : length.TotalMinutes < 60 ? $"{(int)length.TotalMinutes} min"
            : $"{(int)length.TotalHours} h";
        // Exactly now counts as past and reads "0 s ago". A moment 125 s ahead reads "in 2 min".
        return span > TimeSpan.Zero ? $"in {text}" : $"{text} ago";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Values by position: balance, rate per minute, requestable, session eligible. True when the
/// user is eligible, the endpoint requestable and the balance covers one minute.
/// </summary>
public class MinBalanceForSessionConverter : IMultiValueConverter
{
    /// <summary>
    /// A missing, reordered or non-decimal value gives false instead of throwing. A balance equal
    /// to the rate is enough: 2.50 against 2.50 gives true.
    /// </summary>
    public object? Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Length == 4 && values[0] is decimal balance && values[1] is decimal rate
        && values[2] is true && values[3] is true && balance >= rate;

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Values: balance, rate per minute. Says how long the balance lasts or what is missing.</summary>
public class SessionFundingMessageConverter : IMultiValueConverter
{
    public object? Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A zero or negative rate gives empty text, which also keeps the division below from
        // dividing by zero.
        if (values.Length < 2 || values[0] is not decimal balance || values[1] is not decimal rate || rate <= 0)
            return "";
        // Balance 10 at rate 3 gives "covers 3 min" because 3.33 truncates to 3. Balance 1 at rate
        // 2.5 gives "Top up $1.50 to start a session".
        return balance >= rate
            ? $"Your balance covers {(int)(balance / rate)} min"
            : $"Top up {Money.Format(rate - balance)} to start a session";
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public class RatePerMinuteConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is decimal rate ? $"{Money.Format(rate)}/min" : "";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Money as the app shows it: $0.00, invariant culture.</summary>
public static class Money
{
    /// <summary>
    /// The invariant culture keeps the decimal point a dot whatever the device locale. For example,
    /// 2.5 gives "$2.50".
    /// </summary>
    public static string Format(decimal amount) => amount.ToString("$0.00", CultureInfo.InvariantCulture);
}
