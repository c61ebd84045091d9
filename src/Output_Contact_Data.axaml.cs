/*
 * Shows contacts from a SQLite file as paper-style records and writes the same records to a paged
 * HTML file for printing. The file's path is shared through DatabaseState.CurrentDatabasePath. On
 * first open the window prompts for a file if no path is set, and switching files checks the new
 * file's Contacts table before its path is stored. Update Search and Print both check that path,
 * turn the checked radio button into parameterized SQL through TryBuildSearch, and read rows
 * through ReadContacts as column-name dictionaries. The screen path then builds Avalonia controls,
 * and the print path builds HTML with the same three-column layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace CustomContactsMac.Views;

public partial class Output_Contact_Data : Window
{
    /// <summary>
    /// Set on the first Opened event, so the database prompt and the initial load run at most once
    /// for this window, even if Opened is raised again.
    /// </summary>
    private bool _initialDatabaseCheckDone;

    /// <summary>
    /// Dark ink for every report TextBlock built in code. It matches the body color in the printed
    /// HTML and the ReportContent style in the XAML.
    /// </summary>
    private const string PaperTextColor = "#202020";

    public Output_Contact_Data()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Needs a path in DatabaseState.CurrentDatabasePath before loading. If there is none, the user
    /// may pick a file; declining, or cancelling the picker, closes this window and shows the
    /// owner. Any failure, including a file whose Contacts table can't be read, is shown as a
    /// message and leaves the window open with an empty report.
    /// </summary>
    private async void Output_Contact_Data_Opened(object? sender, EventArgs e)
    {
        if (_initialDatabaseCheckDone)
            return;

        // Set before the first await, so an Opened raised while a dialog is showing returns at
        // once instead of stacking prompts.
        _initialDatabaseCheckDone = true;

        try
        {
            if (string.IsNullOrWhiteSpace(DatabaseState.CurrentDatabasePath))
            {
                bool openDatabase = await AskYesNoAsync(
                    "No Database Open",
                    "No contact database is currently open.\n\nWould you like to open one now?");

                if (!openDatabase)
                {
                    ReturnHome();
                    return;
                }

                bool selected = await ChooseDatabaseAsync("Open Contact Database");

                if (!selected)
                {
                    ReturnHome();
                    return;
                }
            }

            // Reached with a path that was either already set elsewhere or just stored by
            // ChooseDatabaseAsync.
            LoadAllContacts();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Unable to Open Database", ex.Message);
        }
    }

    /// <summary>
    /// Follows the same steps as PrintButton_Click: check the path, build the query from the radio
    /// buttons, then read. Validation problems come back as text and are shown, not thrown.
    /// </summary>
    private async void GenerateReportButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!await EnsureDatabaseOpenAsync())
                return;

            if (!TryBuildSearch(out string sql, out Dictionary<string, object?> parameters, out string error))
            {
                await ShowMessageAsync("Invalid Search", error);
                return;
            }

            LoadReport(sql, parameters);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Report Error", ex.Message);
        }
    }

    /// <summary>
    /// Turns the checked radio button into SQL plus named parameters. User text reaches SQLite only
    /// through the parameters dictionary and is never spliced into the string. Returns false with a
    /// message for bad input; if no button is checked it falls back to all contacts.
    /// </summary>
    private bool TryBuildSearch(out string sql, out Dictionary<string, object?> parameters, out string error)
    {
        sql = "";
        error = "";
        parameters = new Dictionary<string, object?>();

        if (rbAllContacts.IsChecked == true)
        {
            sql = "SELECT * FROM Contacts ORDER BY ContactID ASC";
            return true;
        }

        if (rbIDRange.IsChecked == true)
        {
            // Both boxes must parse as whole numbers. Blank, decimal or text values fail, and a
            // number beyond the int range fails the parse instead of overflowing.
            if (!int.TryParse(txtFromID.Text, out int fromID) ||
                !int.TryParse(txtToID.Text, out int toID))
            {
                error = "Please enter valid Contact ID numbers in both From and To.";
                return false;
            }

            // Equal bounds are allowed and select a single ID. For example, From 5 and To 12 bind
            // $fromID=5 and $toID=12 and return IDs 5 through 12 inclusive.
            if (fromID > toID)
            {
                error = "The From Contact ID cannot be greater than the To Contact ID.";
                return false;
            }

            sql = "SELECT * FROM Contacts " +
                  "WHERE ContactID >= $fromID AND ContactID <= $toID " +
                  "ORDER BY ContactID ASC";

            parameters["$fromID"] = fromID;
            parameters["$toID"] = toID;
            return true;
        }

        if (rbFollowUps.IsChecked == true)
        {
            sql = "SELECT * FROM Contacts " +
                  "WHERE FollowUp = 1 " +
                  "ORDER BY ContactID ASC";
            return true;
        }

        if (rbKeyword.IsChecked == true)
        {
            // Trimmed first, so a keyword of only spaces is rejected and surrounding spaces don't
            // become part of the pattern.
            string keyword = txtKeyword.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(keyword))
            {
                error = "Please enter a keyword to search for.";
                return false;
            }

            sql = "SELECT * FROM Contacts " +
                  "WHERE WhatTheyDo LIKE $keyword COLLATE NOCASE " +
                  "OR AboutWhat LIKE $keyword COLLATE NOCASE " +
                  "ORDER BY ContactID ASC";

            // Wrapping the keyword in % makes a substring match: smith becomes %smith% and matches
            // anywhere in either column. The one parameter serves both LIKE clauses, and NOCASE
            // ignores the case of ASCII letters.
            parameters["$keyword"] = $"%{keyword}%";
            return true;
        }

        sql = "SELECT * FROM Contacts ORDER BY ContactID ASC";
        return true;
    }

    /// <summary>
    /// Opens a fresh connection to the current path on each call and disposes it before returning,
    /// so nothing stays open between searches. Each row becomes a dictionary from column name to
    /// text, looked up without regard to case, so later code can ask for ContactID or contactid
    /// alike.
    /// </summary>
    private List<Dictionary<string, string>> ReadContacts(
        string sql,
        Dictionary<string, object?> parameters)
    {
        var results = new List<Dictionary<string, string>>();

        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabaseState.CurrentDatabasePath!
        };

        using (var connection = new SqliteConnection(connectionStringBuilder.ToString()))
        {
            connection.Open();

            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;

                foreach (var pair in parameters)
                {
                    // The dictionary keys carry the same $ prefix used in the SQL text, so they
                    // bind directly to those placeholders.
                    command.Parameters.AddWithValue(pair.Key, pair.Value);
                }

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // NULL columns become empty strings. Other values are converted with
                            // the invariant culture, so numbers don't pick up local digit or
                            // decimal formatting.
                            record[reader.GetName(i)] =
                                reader.IsDBNull(i)
                                    ? ""
                                    : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "";
                        }

                        results.Add(record);
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Gives an empty string for a column the query didn't return, so a database missing an
    /// expected column shows blank fields instead of failing.
    /// </summary>
    private static string GetValue(Dictionary<string, string> record, string field)
    {
        return record.TryGetValue(field, out string? value)
            ? value ?? ""
            : "";
    }

    /// <summary>
    /// Any value that parses as a date under the invariant culture is reformatted to two-digit
    /// month, day, then four-digit year. Values that don't parse are shown exactly as stored, and
    /// blank input gives an empty string. The slashes in the format are replaced by the current
    /// culture's date separator.
    /// </summary>
    private static string FormatDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
            return parsed.ToString("MM/dd/yyyy");

        return value;
    }

    /// <summary>
    /// Accepts several stored forms. Whitespace is trimmed first, then surrounding braces or
    /// brackets, so [1], {True} and yes all count, while 0, No or an empty value do not.
    /// </summary>
    private static bool IsFollowUp(Dictionary<string, string> record)
    {
        string value = GetValue(record, "FollowUp")
            .Trim()
            .Trim('{', '}', '[', ']');

        return value == "1" ||
               value.Equals("True", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ignores the radio buttons and always queries every contact in ContactID order.
    /// </summary>
    private void LoadAllContacts()
    {
        LoadReport(
            "SELECT * FROM Contacts ORDER BY ContactID ASC",
            new Dictionary<string, object?>());
    }

    private void LoadReport(string sql, Dictionary<string, object?> parameters)
    {
        // Rows are read before the panel is cleared, so if the query throws, the previous report
        // stays on screen and the caller's catch shows the error.
        var contacts = ReadContacts(sql, parameters);

        ReportContent.Children.Clear();

        foreach (var record in contacts)
        {
            ReportContent.Children.Add(CreateContactReportRecord(record));
        }

        // An empty result still clears the old records and shows a single placeholder line in
        // their place.
        if (contacts.Count == 0)
        {
            ReportContent.Children.Add(new TextBlock
            {
                Text = "No contacts found.",
                FontSize = 16,
                Foreground = Brush.Parse(PaperTextColor)
            });
        }
    }

    /// <summary>
    /// Builds one record as three proportional columns in the ratio 1.05 : 1.15 : 1.35. These are
    /// the same ratios as the .record grid in the printed HTML, so screen and paper line up alike.
    /// A light bottom rule plus padding and margin separate each record from the next.
    /// </summary>
    private Control CreateContactReportRecord(Dictionary<string, string> record)
    {
        var border = new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 15),
            Margin = new Thickness(0, 0, 0, 15)
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.05*,1.15*,1.35*")
        };

        var leftPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 18, 0)
        };

        AddField(leftPanel, "Name", GetValue(record, "Name"));
        AddField(leftPanel, "Role", GetValue(record, "Role"));
        AddField(leftPanel, "Company", GetValue(record, "Company"));

        string fullAddress = BuildAddress(record);

        // The address has no label and is added only when at least one address line is non-blank.
        if (!string.IsNullOrWhiteSpace(fullAddress))
            leftPanel.Children.Add(MakeValue(fullAddress));

        // The last field in a column is passed last: true, which drops its bottom gap so the
        // column ends flush with the record's padding.
        AddField(leftPanel, "Contact ID", GetValue(record, "ContactID"), last: true);

        Grid.SetColumn(leftPanel, 0);
        grid.Children.Add(leftPanel);

        var middlePanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 18, 0)
        };

        AddField(middlePanel, "Email", GetValue(record, "Email"));
        AddField(middlePanel, "Phone Number", GetValue(record, "Phone"));
        AddField(middlePanel, "Website", GetValue(record, "Website"));
        AddField(middlePanel, "Where You Met Them", GetValue(record, "WhereMet"));
        AddField(middlePanel, "How Well You Know Them", GetValue(record, "HowWellKnown"), last: true);

        Grid.SetColumn(middlePanel, 1);
        grid.Children.Add(middlePanel);

        var rightPanel = new StackPanel();

        AddField(rightPanel, "What They Do", GetValue(record, "WhatTheyDo"));

        // Nested three-column grid for the date row. The follow-up cells fill columns 1 and 2 only
        // when IsFollowUp is true; otherwise those columns stay empty and Last Contact keeps its
        // first-column width.
        var datesGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.1*,0.8*,1.2*"),
            Margin = new Thickness(0, 0, 0, 10)
        };

        var lastContactPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 8, 0)
        };

        AddField(lastContactPanel, "Last Contact", FormatDate(GetValue(record, "LastContact")), last: true);
        Grid.SetColumn(lastContactPanel, 0);
        datesGrid.Children.Add(lastContactPanel);

        if (IsFollowUp(record))
        {
            var followUpPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 8, 0)
            };

            AddField(followUpPanel, "Follow Up?", "Yes", last: true);
            Grid.SetColumn(followUpPanel, 1);
            datesGrid.Children.Add(followUpPanel);

            var followUpDatePanel = new StackPanel();

            AddField(
                followUpDatePanel,
                "Follow Up Date",
                FormatDate(GetValue(record, "FollowUpDate")),
                last: true);

            Grid.SetColumn(followUpDatePanel, 2);
            datesGrid.Children.Add(followUpDatePanel);
        }

        rightPanel.Children.Add(datesGrid);
        AddField(rightPanel, "About What", GetValue(record, "AboutWhat"), last: true);

        Grid.SetColumn(rightPanel, 2);
        grid.Children.Add(rightPanel);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Joins the non-blank address lines with the platform newline, skipping gaps. For example, a
    /// blank AddressLine2 yields two lines, and three blank lines yield an empty string.
    /// </summary>
    private static string BuildAddress(Dictionary<string, string> record)
    {
        string[] lines =
        {
            GetValue(record, "AddressLine1"),
            GetValue(record, "AddressLine2"),
            GetValue(record, "CityStateZip")
        };

        return string.Join(Environment.NewLine, lines.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// Labels and values set Foreground directly, so text stays dark on the white report page
    /// instead of taking the window's light foreground.
    /// </summary>
    private static TextBlock MakeLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse(PaperTextColor)
        };
    }

    /// <summary>
    /// Values wrap within their column and carry an 8-pixel bottom gap, which AddField removes for
    /// a column's last field.
    /// </summary>
    private static TextBlock MakeValue(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = Brush.Parse(PaperTextColor)
        };
    }

    private static void AddField(
        StackPanel panel,
        string label,
        string value,
        bool last = false)
    {
        panel.Children.Add(MakeLabel(label));

        var textBlock = MakeValue(value);

        if (last)
            textBlock.Margin = new Thickness(0);

        panel.Children.Add(textBlock);
    }

    /// <summary>
    /// Choosing Keyword empties the ID range boxes so stale numbers aren't left beside an inactive
    /// option. The null-conditional calls cover events raised while the XAML is still loading,
    /// before the named fields are assigned.
    /// </summary>
    private void KeywordRadioButton_Checked(object? sender, RoutedEventArgs e)
    {
        txtFromID?.Clear();
        txtToID?.Clear();
    }

    /// <summary>
    /// IsCheckedChanged fires on both checking and unchecking, so this also runs for the button
    /// being left. The keyword box is always cleared, while the ID boxes are kept only if Contact
    /// ID Range is now the checked button.
    /// </summary>
    private void NonKeywordRadioButton_Checked(object? sender, RoutedEventArgs e)
    {
        txtKeyword?.Clear();

        // rbIDRange can still be null while the XAML checks rbAllContacts during loading, so a
        // null is treated as not checked.
        if (rbIDRange is null || !rbIDRange.IsChecked.GetValueOrDefault())
        {
            txtFromID?.Clear();
            txtToID?.Clear();
        }
    }

    /// <summary>
    /// Uses the same search as the screen but reads the rows again from the database instead of the
    /// displayed controls. It therefore prints the current radio selection even if Update Search
    /// was not pressed.
    /// </summary>
    private async void PrintButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!await EnsureDatabaseOpenAsync())
                return;

            if (!TryBuildSearch(out string sql, out Dictionary<string, object?> parameters, out string error))
            {
                await ShowMessageAsync("Invalid Search", error);
                return;
            }

            var contacts = ReadContacts(sql, parameters);

            if (contacts.Count == 0)
            {
                await ShowMessageAsync("No Contacts", "There are no matching contacts to print.");
                return;
            }

            string html = BuildPrintableHtml(contacts);

            // A GUID in N format, 32 hex digits with no hyphens, gives each print its own file
            // name in the temp folder.
            string tempPath = Path.Combine(
                Path.GetTempPath(),
                "ContactsPrint_" + Guid.NewGuid().ToString("N") + ".html");

            await File.WriteAllTextAsync(tempPath, html, Encoding.UTF8);

            var startInfo = new ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            };

            // UseShellExecute hands the .html path to the operating system, which opens it with
            // the default handler for that file type, normally a browser.
            Process.Start(startInfo);

            await ShowMessageAsync(
                "Print Preview",
                "The report has been opened in your default browser.\n\nUse Ctrl+P on Windows or Command+P on Mac to preview and print it.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Printing Error", ex.Message);
        }
    }

    /// <summary>
    /// Produces a standalone HTML page. Its CSS sets letter paper with margins, draws page sheets
    /// on screen, and keeps a record from splitting across printed pages. Records use the same
    /// column ratios as the window, and every label and value is HTML-encoded.
    /// </summary>
    private static string BuildPrintableHtml(List<Dictionary<string, string>> contacts)
    {
        var html = new StringBuilder();

        html.AppendLine(@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<title>Contacts Print Report</title>
<style>
@page {
    size: letter portrait;
    margin: 1in 0.75in 0.75in 1in;
}
* { box-sizing: border-box; }
body {
    margin: 0;
    color: #202020;
    background: white;
    font-family: Arial, Helvetica, sans-serif;
    font-size: 10pt;
}
.page {
    break-after: page;
    page-break-after: always;
}
.page:last-child {
    break-after: auto;
    page-break-after: auto;
}
.record {
    display: grid;
    grid-template-columns: 1.05fr 1.15fr 1.35fr;
    column-gap: 12px;
    border-bottom: 1px solid #cccccc;
    padding-bottom: 12px;
    margin-bottom: 12px;
    break-inside: avoid;
    page-break-inside: avoid;
}
.field {
    margin-bottom: 7px;
    overflow-wrap: anywhere;
    white-space: pre-wrap;
}
.label {
    font-weight: bold;
    font-size: 9pt;
}
.value {
    font-size: 10pt;
    white-space: pre-wrap;
}
.followups {
    display: grid;
    grid-template-columns: 1.1fr 0.8fr 1.2fr;
    gap: 6px;
}
@media screen {
    body {
        background: #bdbdbd;
        padding: 20px;
    }
    .page {
        background: white;
        width: 8.5in;
        min-height: 11in;
        margin: 0 auto 20px auto;
        padding: 1in 0.75in 0.75in 1in;
        box-shadow: 0 2px 8px #777;
    }
}
@media print {
    .page {
        padding: 0;
    }
}
</style>
</head>
<body>");

        for (int i = 0; i < contacts.Count; i++)
        {
            // Records are grouped five to a page div, with a page opening at indexes 0, 5, 10 and
            // so on.
            if (i % 5 == 0)
                html.AppendLine("<div class=\"page\">");

            var c = contacts[i];

            html.AppendLine("<div class=\"record\">");

            html.AppendLine("<div>");
            AppendHtmlField(html, "Name", GetValue(c, "Name"));
            AppendHtmlField(html, "Role", GetValue(c, "Role"));
            AppendHtmlField(html, "Company", GetValue(c, "Company"));

            string address = BuildAddress(c);

            // The address is written unlabeled, and pre-wrap in the CSS keeps its line breaks.
            if (!string.IsNullOrWhiteSpace(address))
            {
                html.Append("<div class=\"field value\">");
                html.Append(HtmlEncode(address));
                html.AppendLine("</div>");
            }

            AppendHtmlField(html, "Contact ID", GetValue(c, "ContactID"));
            html.AppendLine("</div>");

            html.AppendLine("<div>");
            AppendHtmlField(html, "Email", GetValue(c, "Email"));
            AppendHtmlField(html, "Phone Number", GetValue(c, "Phone"));
            AppendHtmlField(html, "Website", GetValue(c, "Website"));
            AppendHtmlField(html, "Where You Met Them", GetValue(c, "WhereMet"));
            AppendHtmlField(html, "How Well You Know Them", GetValue(c, "HowWellKnown"));
            html.AppendLine("</div>");

            html.AppendLine("<div>");
            AppendHtmlField(html, "What They Do", GetValue(c, "WhatTheyDo"));

            html.AppendLine("<div class=\"followups\">");
            html.AppendLine("<div>");
            AppendHtmlField(html, "Last Contact", FormatDate(GetValue(c, "LastContact")));
            html.AppendLine("</div>");

            // As on screen, the follow-up cells are written only for follow-up contacts, leaving
            // the rest of the followups grid empty.
            if (IsFollowUp(c))
            {
                html.AppendLine("<div>");
                AppendHtmlField(html, "Follow Up?", "Yes");
                html.AppendLine("</div>");

                html.AppendLine("<div>");
                AppendHtmlField(html, "Follow Up Date", FormatDate(GetValue(c, "FollowUpDate")));
                html.AppendLine("</div>");
            }

            html.AppendLine("</div>");
            AppendHtmlField(html, "About What", GetValue(c, "AboutWhat"));
            html.AppendLine("</div>");

            html.AppendLine("</div>");

            // A page closes after its fifth record or after the final record. With 12 contacts the
            // pages hold indexes 0-4, 5-9 and 10-11, the last closed at index 11. The CSS
            // last-child rule then stops a blank page from following the final one.
            if (i % 5 == 4 || i == contacts.Count - 1)
                html.AppendLine("</div>");
        }

        html.AppendLine("</body></html>");

        return html.ToString();
    }

    private static void AppendHtmlField(StringBuilder html, string label, string value)
    {
        html.AppendLine("<div class=\"field\">");
        html.Append("<div class=\"label\">");
        html.Append(HtmlEncode(label));
        html.AppendLine("</div>");
        html.Append("<div class=\"value\">");
        html.Append(HtmlEncode(value));
        html.AppendLine("</div>");
        html.AppendLine("</div>");
    }

    /// <summary>
    /// WebUtility.HtmlEncode escapes characters such as &lt;, &gt; and &amp;, so stored text shows
    /// literally instead of being read as markup.
    /// </summary>
    private static string HtmlEncode(string value)
    {
        return WebUtility.HtmlEncode(value);
    }

    /// <summary>
    /// After a successful switch the selection resets to All Contacts and the new file's contacts
    /// load; if that reset changes the selection, its change handler also clears the text boxes. A
    /// cancelled picker leaves the current file and report untouched.
    /// </summary>
    private async void SwitchDatabaseButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            bool selected = await ChooseDatabaseAsync("Switch Contact Database");

            if (!selected)
                return;

            rbAllContacts.IsChecked = true;
            LoadAllContacts();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Database Error", ex.Message);
        }
    }

    /// <summary>
    /// Returns true only after the chosen file opens and answers a query on its Contacts table, and
    /// only then stores its path in DatabaseState.CurrentDatabasePath. Cancelling returns false.
    /// Open or query failures throw to the caller and leave the previous path in place.
    /// </summary>
    private async Task<bool> ChooseDatabaseAsync(string title)
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Contacts Database")
                    {
                        Patterns = new[] { "*.db" }
                    },
                    new FilePickerFileType("All Files")
                    {
                        Patterns = new[] { "*" }
                    }
                }
            });

        if (files.Count == 0)
            return false;

        // Storage items with no local file path can't be opened by SQLite, so they are refused
        // with a message.
        string? path = files[0].TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(path))
        {
            await ShowMessageAsync("Database Error", "A local database file path is required.");
            return false;
        }

        // ReadWrite mode opens an existing file but does not create one, so a missing path fails
        // here instead of producing a new empty database.
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWrite
        };

        using var connection = new SqliteConnection(connectionStringBuilder.ToString());
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Contacts";
        // The count itself is discarded. The query only proves that a Contacts table exists, and
        // it throws if there isn't one.
        command.ExecuteScalar();

        DatabaseState.CurrentDatabasePath = path;

        return true;
    }

    /// <summary>
    /// Checks only that a path is set, not that the file is still usable. A file that has since
    /// gone missing or changed shows up later as a query error from ReadContacts.
    /// </summary>
    private async Task<bool> EnsureDatabaseOpenAsync()
    {
        if (!string.IsNullOrWhiteSpace(DatabaseState.CurrentDatabasePath))
            return true;

        await ShowMessageAsync("No Database Open", "No contact database is currently open.");
        return false;
    }

    private void HomeButton_Click(object? sender, RoutedEventArgs e)
    {
        ReturnHome();
    }

    /// <summary>
    /// Brings the owner window back, restoring it if minimized and activating it, before closing
    /// this one. Without an owner, this window simply closes.
    /// </summary>
    private void ReturnHome()
    {
        if (Owner is Window homeWindow)
        {
            homeWindow.Show();
            homeWindow.WindowState = WindowState.Normal;
            homeWindow.Activate();
        }

        Close();
    }

    /// <summary>
    /// Builds a small modal dialog in code and awaits it, so callers continue only after the user
    /// clicks OK or closes it.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brush.Parse("#42332B"),
            Foreground = Avalonia.Media.Brush.Parse("#E9D5BE")
        };

        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 20
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brush.Parse("#E9D5BE")
        });

        var ok = new Button
        {
            Content = "OK",
            Width = 90,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };

        ok.Click += (_, _) => dialog.Close();
        panel.Children.Add(ok);

        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Yes and No close the dialog with true or false. Closing it from the title bar returns
    /// default(bool), which is false, so that counts as No.
    /// </summary>
    private async Task<bool> AskYesNoAsync(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brush.Parse("#42332B"),
            Foreground = Avalonia.Media.Brush.Parse("#E9D5BE")
        };

        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 20
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brush.Parse("#E9D5BE")
        });

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 15
        };

        var yes = new Button { Content = "Yes", Width = 90 };
        var no = new Button { Content = "No", Width = 90 };

        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);

        buttons.Children.Add(yes);
        buttons.Children.Add(no);

        panel.Children.Add(buttons);
        dialog.Content = panel;

        return await dialog.ShowDialog<bool>(this);
    }
}
