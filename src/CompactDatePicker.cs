/*
 * Shows three dropdowns side by side: month names from the current culture, days 1 to 31, and
 * years from 2100 down to 1900. Their selections combine into a midnight UTC date. A change of
 * month or year clamps a chosen day to that month's length. Reading the date gives null until all
 * three boxes hold a selection, and writing null clears all three.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CustomContactsMac.Views;

/// <summary>
/// Month dropdown + day dropdown + year dropdown
/// showing just what's needed.
/// </summary>
public class CompactDatePicker : StackPanel
{
    private readonly ComboBox monthBox;
    private readonly ComboBox dayBox;
    private readonly ComboBox yearBox;

    public CompactDatePicker()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 4;

        // MonthNames has thirteen entries to allow for thirteen-month calendars, so Take(12) keeps
        // January through December and index i maps to month i+1.
        string[] months = DateTimeFormatInfo.CurrentInfo.MonthNames.Take(12).ToArray();
        monthBox = new ComboBox
        {
            Width = 125,
            Height = 34,
            ItemsSource = months,
            PlaceholderText = "Month",
            Background = Brush.Parse("#EDE3D5"),
            Foreground = Brush.Parse("#30251F"),
            BorderBrush = Brush.Parse("#C4A484"),
            BorderThickness = new Thickness(2),
            FontWeight = FontWeight.SemiBold,
            PlaceholderForeground = Brush.Parse("#30251F"),
        };

        // The day list is always 1 to 31, so impossible dates such as 31 February are handled by
        // AdjustDayIfNeeded and the SelectedDate getter, not by trimming this list.
        dayBox = new ComboBox
        {
            Width = 70,
            Height = 34,
            ItemsSource = Enumerable.Range(1, 31).ToArray(),
            PlaceholderText = "Day",
            Background = Brush.Parse("#EDE3D5"),
            Foreground = Brush.Parse("#30251F"),
            BorderBrush = Brush.Parse("#C4A484"),
            BorderThickness = new Thickness(2),
            FontWeight = FontWeight.SemiBold,
            PlaceholderForeground = Brush.Parse("#30251F"),
        };

        // Range(1900, 201) yields 1900 through 2100 inclusive, and Reverse puts 2100 first.
        yearBox = new ComboBox
        {
            Width = 80,
            Height = 34,
            ItemsSource = Enumerable.Range(1900, 201).Reverse().ToArray(),
            PlaceholderText = "Year",
            Background = Brush.Parse("#EDE3D5"),
            Foreground = Brush.Parse("#30251F"),
            BorderBrush = Brush.Parse("#C4A484"),
            BorderThickness = new Thickness(2),
            FontWeight = FontWeight.SemiBold,
            PlaceholderForeground = Brush.Parse("#30251F"),
        };

        Children.Add(monthBox);
        Children.Add(dayBox);
        Children.Add(yearBox);

        // Only month and year changes clamp the day; an over-long day picked directly stays
        // selected, and SelectedDate then returns null.
        monthBox.SelectionChanged += (_, _) => AdjustDayIfNeeded();
        yearBox.SelectionChanged += (_, _) => AdjustDayIfNeeded();
    }

    /// <summary>
    /// Write-only: 5 gives month 5, day 6 and year 7.
    /// </summary>
    public int StartTabIndex
    {
        set
        {
            monthBox.TabIndex = value;
            dayBox.TabIndex = value + 1;
            yearBox.TabIndex = value + 2;
        }
    }

    public DateTimeOffset? SelectedDate
    {
        get
        {
            if (monthBox.SelectedIndex < 0 ||
                dayBox.SelectedItem is not int day ||
                yearBox.SelectedItem is not int year) return null;
            int month = monthBox.SelectedIndex + 1;
            // Example: day 30 with February 2024 exceeds its 29 days and yields null.
            if (day > DateTime.DaysInMonth(year, month)) return null;
            return new DateTimeOffset(year, month, day, 0, 0, 0, TimeSpan.Zero);
        }
        set
        {
            if (value == null) { monthBox.SelectedIndex = -1; dayBox.SelectedIndex = -1; yearBox.SelectedIndex = -1; return; }
            var d = value.Value;
            yearBox.SelectedItem = d.Year;
            monthBox.SelectedIndex = d.Month - 1;
            // The day is set last so that clamping fired by the earlier year and month changes
            // cannot overwrite it.
            dayBox.SelectedItem = d.Day;
        }
    }

    /// <summary>
    /// Example: day 31 with April becomes 30.
    /// </summary>
    private void AdjustDayIfNeeded()
    {
        if (monthBox.SelectedIndex < 0 ||
            yearBox.SelectedItem is not int year ||
            dayBox.SelectedItem is not int day) return;

        int month = monthBox.SelectedIndex + 1;
        int maxDay = DateTime.DaysInMonth(year, month);
        if (day > maxDay) dayBox.SelectedItem = maxDay;
    }
}
