/*
 * Combines an existing contacts database with records read from a spreadsheet, delimited text file
 * or second contacts database, and writes the result to a new file. Choosing a source runs
 * ReadIncomingFile, which sends the file to one of four readers that all return rows of strings,
 * then fills _incomingRecords and _incomingFields. DisplayFieldMapping matches field names to
 * DestinationFields automatically and adds a picker row for each field it cannot match.
 * Append_Click joins both kinds of mapping through GetCurrentFieldMappings, copies the destination
 * into a working file, adds any missing columns, inserts every record in one transaction and moves
 * the working file to the output path. Clearing the mapping empties both the picker rows and
 * _automaticMappings, so a source must be loaded and mapped again before appending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ExcelDataReader;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic.FileIO;

namespace CustomContactsMac.Views;

public partial class AppendDatabase : Window
{
    /// <summary>
    /// Maps an incoming field name to the DestinationFields entry it equals, ignoring case.
    /// DisplayFieldMapping fills it and ClearFieldMapping empties it. Because lookups ignore case,
    /// "email" and "Email" share one key.
    /// </summary>
    private readonly Dictionary<string, string> _automaticMappings =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These sentinels are compared by value with picker selections in GetCurrentFieldMappings.
    /// ChooseField blocks the append, and DoNotImport drops the field. Neither may equal a
    /// destination field name.
    /// </summary>
    private const string ChooseField = "-- Choose Database Field --";
    private const string DoNotImport = "-- Do Not Import --";

    /// <summary>
    /// Defines the column list and parameter list for the INSERT in AppendRecords, in this order.
    /// It also supplies the picker options and the columns that UpgradeContactsDatabaseSchema adds
    /// when they are missing. FollowUp is treated as an integer in both of those places.
    /// </summary>
    private static readonly string[] DestinationFields =
    {
        "Name",
        "Role",
        "Company",
        "AddressLine1",
        "AddressLine2",
        "CityStateZip",
        "Email",
        "Phone",
        "Website",
        "WhereMet",
        "HowWellKnown",
        "WhatTheyDo",
        "LastContact",
        "FollowUp",
        "FollowUpDate",
        "AboutWhat"
    };
    
    /// <summary>
    /// Holds one dictionary per kept data row, keyed by trimmed header name without regard to case.
    /// ID-like columns and unnamed columns are left out.
    /// </summary>
    private readonly List<Dictionary<string, string>> _incomingRecords = new();
    /// <summary>
    /// Holds the header names offered for mapping, in file order. Names are unique without regard
    /// to case.
    /// </summary>
    private readonly List<string> _incomingFields = new();

    public AppendDatabase()
    {
        InitializeComponent();
    }

    private void HomeButton_Click(object? sender, RoutedEventArgs e)
    {
        // Restores the owner window from a minimized state and brings it forward before this
        // window closes.
        if (Owner is Window parent)
        {
            parent.Show();
            parent.WindowState = WindowState.Normal;
            parent.Activate();
        }

        Close();
    }

    private async void BrowseDestination_Click(object? sender, RoutedEventArgs e)
    {
        var results = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select the Database You Want to Add To",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("SQLite Database")
                {
                    Patterns = new[] { "*.db" }
                }
            }
        });

        // An empty result means the user cancelled the picker.
        if (results.Count == 0)
            return;

        // The result is null when the chosen item has no local file system path.
        var path = results[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            await ShowMessageAsync("Invalid File", "Please select a local database file.");
            return;
        }

        if (!IsValidContactsDatabase(path))
        {
            await ShowMessageAsync(
                "Invalid Database",
                "The selected file does not appear to be a Contacts database created by this application.");
            return;
        }

        txtDestinationDatabase.Text = path;
        // Rebuilding the mapping resets any picker choices the user made for the current source.
        ClearFieldMapping();

        if (_incomingFields.Count > 0)
            DisplayFieldMapping(_incomingFields);
    }

    private async void BrowseSource_Click(object? sender, RoutedEventArgs e)
    {
        // The "All Files" choice lets any file through. ReadIncomingFile rejects unknown
        // extensions by throwing, and the catch below reports that.
        var results = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select the File You Want to Add",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Supported Files")
                {
                    Patterns = new[] { "*.db", "*.csv", "*.tsv", "*.xls", "*.xlsx", "*.ods" }
                },

                new FilePickerFileType("All Files")
                {
                    Patterns = new[] { "*" }
                }
            }
        });

        if (results.Count == 0)
            return;

        var path = results[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            await ShowMessageAsync("Invalid File", "Please select a local source file.");
            return;
        }

        // Earlier state is cleared before reading, so a failed read leaves no half-loaded source.
        // The path text is filled only on success, and Append_Click treats an empty path as no
        // source.
        ClearFieldMapping();
        _incomingRecords.Clear();
        _incomingFields.Clear();
        txtSourceFile.Clear();

        try
        {
            ReadIncomingFile(path);

            // Fields can be empty even after a successful read, for example when a spreadsheet has
            // no row with two or more non-blank cells.
            if (_incomingFields.Count == 0)
            {
                await ShowMessageAsync(
                    "No Fields Found",
                    "No usable field names were found in the file.");
                return;
            }

            txtSourceFile.Text = path;
            DisplayFieldMapping(_incomingFields);
        }
        catch (Exception ex)
        {
            // ReadIncomingFile may already have added records before it threw, so they are cleared
            // here.
            _incomingRecords.Clear();
            _incomingFields.Clear();

            await ShowMessageAsync(
                "Unable to Read File",
                  "The selected file could not be read.\n\n"
                + ex.Message);
        }
    }

    /// <summary>
    /// Turns the file's rows into records and mapping fields. The header row, every later row and
    /// every column pass the filters below in turn.
    /// </summary>
    private void ReadIncomingFile(string path)
    {
        // The extension is lowercased, so ".CSV" and ".csv" take the same reader.
        var extension = Path.GetExtension(path).ToLowerInvariant();

        var rows = extension switch
        {
            ".csv" => ReadDelimited(path, ","),
            ".tsv" => ReadDelimited(path, "\t"),
            ".xls" or ".xlsx" => ReadExcel(path),
            ".ods" => ReadOds(path),
            ".db" => ReadSqlite(path),
            _ => throw new InvalidDataException("Unsupported source file type.")
        };
        
        // For .db files, row 0 is always the column names that ReadSqlite adds. Other formats use
        // the first row with at least two non-blank cells, which skips title lines above the
        // header. For example, rows ["Contacts export"] and ["Name","Email"] give headerIndex 1. A
        // file with only one column never qualifies.
        var headerIndex = extension == ".db"
            ? 0
            : rows.FindIndex(row =>
                {
                    var usableValues = row.Count(value =>
                        !string.IsNullOrWhiteSpace(value));

                    return usableValues >= 2;
                }
            );

        // FindIndex returns -1 when no row qualifies, including when the file has no rows at all.
        // In that case nothing is loaded.
        if (headerIndex < 0 ||
            headerIndex >= rows.Count)
            return;

        // Headers are trimmed, so " Email " matches the Email field exactly in
        // DisplayFieldMapping.
        var headers = rows[headerIndex]
            .Select(value => value.Trim())
            .ToArray();

        // Records whether any data row has a non-blank value in each column. Empty columns are
        // then left out of the mapping for non-.db sources.
        var columnsWithData = new bool[headers.Length];

        for (var rowIndex = headerIndex + 1;
             rowIndex < rows.Count;
             rowIndex++)
        {
            var values = rows[rowIndex];

            // Rows whose cells are all blank are skipped entirely.
            if (values.All(string.IsNullOrWhiteSpace))
                continue;

            var record =
                new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < headers.Length; i++)
            {
                var columnName = headers[i];

                if (string.IsNullOrWhiteSpace(columnName))
                    continue;

                if (IsContactIdField(columnName))
                    continue;

                // A row shorter than the header is padded with empty strings. Cells past the last
                // header are ignored.
                var value = i < values.Length
                    ? values[i].Trim()
                    : "";

                // When two headers are the same apart from case, the later column's value replaces
                // the earlier one, even if it is blank.
                record[columnName] = value;

                if (!string.IsNullOrWhiteSpace(value))
                    columnsWithData[i] = true;
            }

            // A row whose only data sits in an ID column or an unnamed column is dropped.
            if (record.Values.Any(
                    value => !string.IsNullOrWhiteSpace(value)))
            {
                _incomingRecords.Add(record);
            }
        }

        for (var i = 0; i < headers.Length; i++)
        {
            var columnName = headers[i];

            if (string.IsNullOrWhiteSpace(columnName))
                continue;

            if (IsContactIdField(columnName))
                continue;

            // For .db sources, every named non-ID column is offered, even one with no data.
            if (!columnsWithData[i] &&
                extension != ".db")
                continue;

            // Duplicate header names without regard to case appear only once in the mapping.
            if (!_incomingFields.Contains(
                    columnName,
                    StringComparer.OrdinalIgnoreCase))
            {
                _incomingFields.Add(columnName);
            }
        }
    }

    private static bool IsContactIdField(string name)
    {
        // Removes everything except letters and digits, then lowercases. "Contact ID",
        // "contact_id" and "Record Number" all match, but "Record #" becomes "record" and does
        // not.
        var normalized = new string(
            name.Where(char.IsLetterOrDigit)
                .ToArray()
        ).ToLowerInvariant();

        return normalized is "contactid"
            or "recordid"
            or "recordnumber";
    }
    
    private static List<string[]> ReadDelimited(string path, string delimiter)
    {
        var rows = new List<string[]>();

        // The TextFieldParser from Microsoft.VisualBasic handles quoted fields, so a quoted value
        // may contain the delimiter. Rows may differ in length.
        using var parser = new TextFieldParser(path);

        parser.TextFieldType = FieldType.Delimited;
        parser.SetDelimiters(delimiter);
        parser.HasFieldsEnclosedInQuotes = true;

        while (!parser.EndOfData)
        {
            // A null result is skipped rather than added as a row.
            var fields = parser.ReadFields();

            if (fields != null)
                rows.Add(fields);
        }

        return rows;
    }

    private static List<string[]> ReadExcel(string path)
    {
        // Registering the code page provider makes the legacy encodings available that older .xls
        // files can use.
        Encoding.RegisterProvider(
            CodePagesEncodingProvider.Instance);

        var rows = new List<string[]>();

        // FileShare.ReadWrite lets the file be read while another program has it open.
        using var stream =
            File.Open(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

        using var reader =
            ExcelReaderFactory.CreateReader(stream);

        // Reads only the first worksheet, because the reader never moves to the next result set.
        while (reader.Read())
        {
            var values =
                new string[reader.FieldCount];

            for (var i = 0;
                 i < reader.FieldCount;
                 i++)
            {
                // Values are formatted with the invariant culture, so a number 1.5 becomes "1.5"
                // in every locale. An empty cell becomes "".
                values[i] =
                    Convert.ToString(
                        reader.GetValue(i),
                        CultureInfo.InvariantCulture)
                    ?? "";
            }

            rows.Add(values);
        }

        return rows;
    }

    private static List<string[]> ReadSqlite(string path)
    {
        var rows = new List<string[]>();

        // The source is opened read-only, and only its Contacts table is read. If that table is
        // missing, ExecuteReader throws and BrowseSource_Click reports the error.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly
        };

        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM Contacts";

        using var reader = command.ExecuteReader();

        var columns = new string[reader.FieldCount];

        for (var i = 0; i < reader.FieldCount; i++)
        {
            columns[i] = reader.GetName(i);
        }

        // The column names go in as the first row, which is why ReadIncomingFile takes header
        // index 0 for .db files.
        rows.Add(columns);

        while (reader.Read())
        {
            var values = new string[reader.FieldCount];

            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Database NULLs become empty strings, the same as blank spreadsheet cells.
                values[i] =
                    reader.IsDBNull(i)
                        ? ""
                        : Convert.ToString(
                            reader.GetValue(i),
                            CultureInfo.InvariantCulture)
                          ?? "";
            }

            rows.Add(values);
        }

        return rows;
    }

    private static List<string[]> ReadOds(string path)
    {
        var rows = new List<string[]>();

        // An .ods file is a zip archive, and its sheet data is in content.xml. Only the first
        // table in that file is read.
        using var archive =
            ZipFile.OpenRead(path);

        var entry =
            archive.GetEntry("content.xml")
            ?? throw new InvalidDataException(
                "The ODS file has no content.xml.");

        using var stream = entry.Open();

        var document =
            XDocument.Load(stream);

        XNamespace table =
            "urn:oasis:names:tc:opendocument:xmlns:table:1.0";

        XNamespace text =
            "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

        XNamespace office =
            "urn:oasis:names:tc:opendocument:xmlns:office:1.0";

        var firstTable =
            document.Descendants(table + "table")
                .FirstOrDefault();

        if (firstTable == null)
            return rows;

        foreach (var rowElement in
                 firstTable.Elements(table + "table-row"))
        {
            var values = new List<string>();

            foreach (var cell in rowElement.Elements())
            {
                // Covered cells, the ones hidden by a merge, still take a column position, so
                // later cells stay aligned with their headers.
                if (cell.Name != table + "table-cell" &&
                    cell.Name != table + "covered-table-cell")
                    continue;

                // A cell holding several paragraphs becomes one string, with the paragraphs joined
                // by newlines.
                var cellText =
                    string.Join(
                        "\n",
                        cell.Descendants(text + "p")
                            .Select(p => p.Value));

                // When the cell has no visible text, the stored office:value is used instead, or
                // "" when that is missing.
                if (string.IsNullOrWhiteSpace(cellText))
                {
                    cellText =
                        cell.Attribute(office + "value")?.Value
                        ?? "";
                }

                // A repeated cell is added once per repeat, up to 1000 cells per row. For example,
                // text "x" with a repeat of 3 adds "x" three times, and a trailing empty cell
                // repeated 16384 times stops at 1000.
                var repeat =
                    ParseRepeat(
                        cell.Attribute(
                            table + "number-columns-repeated")?.Value);

                var remainingCells =
                    1000 - values.Count;

                for (var i = 0;
                     i < Math.Min(repeat, remainingCells);
                     i++)
                {
                    values.Add(cellText);
                }

                if (values.Count >= 1000)
                    break;
            }

            var rowValues = values.ToArray();

            var rowRepeat =
                ParseRepeat(
                    rowElement.Attribute(
                        table + "number-rows-repeated")?.Value);

            // A blank row marked as repeated many times adds only one row.
            if (rowValues.All(string.IsNullOrWhiteSpace))
                rowRepeat = 1;

            // Repeated rows are added until the sheet reaches 100000 rows in total. The loop then
            // stops reading further rows.
            for (var i = 0;
                 i < rowRepeat && rows.Count < 100000;
                 i++)
            {
                rows.Add(rowValues);
            }

            if (rows.Count >= 100000)
                break;
        }

        return rows;
    }
    
    /// <summary>
    /// A missing or non-numeric attribute counts as 1. Other values are clamped, so "0" becomes 1
    /// and "1048576" becomes 100000.
    /// </summary>
    private static int ParseRepeat(string? value)
    {
        return int.TryParse(value, out var result)
            ? Math.Clamp(result, 1, 100000)
            : 1;
    }
    
    /// <summary>
    /// Accepts a file only if it opens read-only and its Contacts table has both a ContactID column
    /// and a Name column.
    /// </summary>
    private static bool IsValidContactsDatabase(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            using var command = connection.CreateCommand();
            // table_info returns one row per column and no rows at all for a missing table, so a
            // missing table fails the check below.
            command.CommandText =
                "PRAGMA table_info(Contacts)";

            var columns =
                new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // Column 1 of each table_info row holds the column name.
                columns.Add(reader.GetString(1));
            }

            return columns.Contains("ContactID") &&
                   columns.Contains("Name");
        }
        catch
        {
            // Any exception counts as "not a contacts database". This covers a file that is not
            // SQLite or that cannot be opened.
            return false;
        }
    }
    
    /// <summary>
    /// Assigns each incoming field whose trimmed name equals a destination field, ignoring case,
    /// and adds a picker row for each other field. For example, Name, E-mail and Phone give "2 of
    /// 3" and one row for E-mail. Matched fields get no row, so they cannot be reassigned in the
    /// panel.
    /// </summary>
    private void DisplayFieldMapping(
        IEnumerable<string> incomingFields)
    {
        // Clearing first keeps automatic mappings from an earlier display from carrying over.
        ClearFieldMapping();

        var matchedFieldCount = 0;
        var unmatchedFields =
            new List<string>();

        foreach (var field in incomingFields)
        {
            if (IsContactIdField(field))
                continue;

            // FirstOrDefault returns null when no destination field matches, and that sends the
            // field to the unmatched list.
            var destinationMatch =
                DestinationFields.FirstOrDefault(
                    destination =>
                        destination.Equals(
                            field.Trim(),
                            StringComparison.OrdinalIgnoreCase));

            if (destinationMatch != null)
            {
                _automaticMappings[field] = destinationMatch;
                matchedFieldCount++;
            }
            else
            {
                unmatchedFields.Add(field);
            }
        }

        var totalFieldCount =
            matchedFieldCount + unmatchedFields.Count;

        txtFieldMatchStatus.Text =
              $"{matchedFieldCount} of {totalFieldCount} incoming fields "
            + "matched the Custom Contacts Database structure and were automatically assigned.";

        txtFieldMatchStatus.IsVisible = true;
        // The instructions appear only when at least one picker row follows.
        pnlUnmatchedFieldInstructions.IsVisible =
            unmatchedFields.Count > 0;

        foreach (var unmatchedField in unmatchedFields)
            AddMappingRow(unmatchedField);
    }

    /// <summary>
    /// Builds one mapping row for an incoming field. The picker's Tag carries the field name, which
    /// GetCurrentFieldMappings reads back.
    /// </summary>
    private void AddMappingRow(string incomingField)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,70,*"),
            Margin = new Avalonia.Thickness(10, 5)
        };

        var incomingName = new TextBlock
        {
            Text = incomingField,
            Foreground = Avalonia.Media.Brush.Parse("#30251F"),
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(5, 2)
        };

        Grid.SetColumn(incomingName, 0);
        row.Children.Add(incomingName);

        var arrow = new TextBlock
        {
            Text = "→",
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = Avalonia.Media.Brush.Parse("#30251F"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        Grid.SetColumn(arrow, 1);
        row.Children.Add(arrow);

        var destinationPicker = new ComboBox
        {
            Width = 260,
            MinHeight = 34,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Tag = incomingField,
            Background = Avalonia.Media.Brush.Parse("#EDE3D5"),
            Foreground = Avalonia.Media.Brush.Parse("#30251F"),
            BorderBrush = Avalonia.Media.Brush.Parse("#9F856D")
        };

        // Items are ordered ChooseField, DoNotImport, then DestinationFields. Index 0 starts every
        // row on ChooseField, so the user must decide for each field.
        destinationPicker.Items.Add(ChooseField);
        destinationPicker.Items.Add(DoNotImport);

        foreach (var field in DestinationFields)
            destinationPicker.Items.Add(field);

        destinationPicker.SelectedIndex = 0;
        Grid.SetColumn(destinationPicker, 2);
        row.Children.Add(destinationPicker);

        // The arrow overlay sits in the picker's column. With hit testing off, clicks pass through
        // to the ComboBox beneath it.
        var dropdownArrow = new TextBlock
        {
              Text = "▼",
              FontSize = 16,
              FontWeight = Avalonia.Media.FontWeight.Bold,
              Foreground = Avalonia.Media.Brush.Parse("#30251F"),
              Width = 240,
              TextAlignment = Avalonia.Media.TextAlignment.Right,
              HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
              VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
              IsHitTestVisible = false
        };

        Grid.SetColumn(dropdownArrow, 2);
        row.Children.Add(dropdownArrow);

        FieldMappingPanel.Children.Add(row);
    }

    /// <summary>
    /// Resets only the mapping display and the automatic mappings. The loaded records, the fields
    /// and the source path stay.
    /// </summary>
    private void ClearFieldMapping()
    {
        FieldMappingPanel.Children.Clear();
        _automaticMappings.Clear();
        txtFieldMatchStatus.Text = "";
        txtFieldMatchStatus.IsVisible = false;
        pnlUnmatchedFieldInstructions.IsVisible = false;
    }

    /// <summary>
    /// After this, no mapping exists until a source or destination is chosen again, and Append then
    /// reports "No Fields Selected".
    /// </summary>
    private void ClearFields_Click(
        object? sender,
        RoutedEventArgs e)
    {
        ClearFieldMapping();
    }

    /// <summary>
    /// Returns the combined mapping from incoming field to destination field. It returns null and
    /// sets an error for the first picker still on ChooseField. Several incoming fields may map to
    /// one destination, and BuildMappedRecord joins their values.
    /// </summary>
    private Dictionary<string, string>? GetCurrentFieldMappings(
        out string error)
    {
        error = "";

        // A copy is taken, so picker choices never change _automaticMappings.
        var mappings =
            new Dictionary<string, string>(
                _automaticMappings,
                StringComparer.OrdinalIgnoreCase);

        foreach (var child in FieldMappingPanel.Children)
        {
            if (child is not Grid row)
                continue;

            foreach (var rowChild in row.Children)
            {
                if (rowChild is not ComboBox picker)
                    continue;

                if (picker.Tag is not string incomingName ||
                    string.IsNullOrWhiteSpace(incomingName))
                {
                    continue;
                }

                var destinationValue =
                    picker.SelectedItem?.ToString() ?? "";

                // A picker with no selection is treated the same as one left on ChooseField.
                if (string.IsNullOrWhiteSpace(destinationValue) ||
                    destinationValue == ChooseField)
                {
                    error =
                        "Please choose a database field or Do Not Import for:\n\n"
                        + incomingName;

                    return null;
                }

                // A Do Not Import field is simply left out, so the result can be empty when every
                // picker says Do Not Import and nothing matched automatically.
                if (destinationValue != DoNotImport)
                {
                    mappings[incomingName] = destinationValue;
                }
            }
        }

        return mappings;
    }

    private async void BrowseOutput_Click(
        object? sender,
        RoutedEventArgs e)
    {
        // The picker's own overwrite prompt is off because Append_Click asks before replacing an
        // existing file.
        var result = await StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = "Save Combined Database As",
                SuggestedFileName = "CombinedContacts.db",
                DefaultExtension = "db",
                ShowOverwritePrompt = false,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("SQLite Database")
                    {
                        Patterns = new[] { "*.db" }
                    }
                }
            });

        if (result == null)
            return;

        var path = result.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            await ShowMessageAsync(
                "Invalid Output",
                "Please choose a local output filename.");
            return;
        }

        // Only the path is stored. The file itself is written only by Append_Click.
        txtOutputDatabase.Text = path;
    }

    /// <summary>
    /// Checks run in order: destination, source, output, records, then mapping. Each failure shows
    /// a message and returns before any file is touched.
    /// </summary>
    private async void Append_Click(
        object? sender,
        RoutedEventArgs e)
    {
        var destinationPath =
            txtDestinationDatabase.Text?.Trim() ?? "";

        var sourcePath =
            txtSourceFile.Text?.Trim() ?? "";

        var outputPath =
            txtOutputDatabase.Text?.Trim() ?? "";

        // The destination is checked again because the file may have changed or been removed after
        // it was chosen.
        if (string.IsNullOrWhiteSpace(destinationPath) ||
            !IsValidContactsDatabase(destinationPath))
        {
            await ShowMessageAsync(
                "Destination Required",
                "Please select a valid Contacts database to add records to.");

            return;
        }

        if (string.IsNullOrWhiteSpace(sourcePath) ||
            !File.Exists(sourcePath))
        {
            await ShowMessageAsync(
                "Source Required",
                "Please select the source file to add.");

            return;
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            await ShowMessageAsync(
                "Output Required",
                "Please choose a filename for the combined database.");

            return;
        }

        if (_incomingRecords.Count == 0)
        {
            await ShowMessageAsync(
                "No Records Found",
                "The selected source file contains no records to append.");

            return;
        }

        var mappings = GetCurrentFieldMappings(out var mappingError);

        if (mappings == null)
        {
            await ShowMessageAsync(
                "Field Mapping Required",
                mappingError);

            return;
        }

        // An empty mapping would insert rows made entirely of empty strings, so it is rejected.
        if (mappings.Count == 0)
        {
            await ShowMessageAsync(
                "No Fields Selected",
                "Please assign at least one incoming field to a database field.");

            return;
        }
        
        var outputFull =
            Path.GetFullPath(outputPath);

        var sourceFull =
            Path.GetFullPath(sourcePath);

        // Paths are compared without regard to case only on Windows.
        var pathComparison =
            OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        // Output may still equal the destination path. In that case the existing-file prompt below
        // covers replacing it, and the destination is changed only by the final move.
        if (outputFull.Equals(sourceFull, pathComparison))
        {
            await ShowMessageAsync(
                "Invalid Output",
                "The output filename cannot be the same as the incoming source file.");

            return;
        }

        if (File.Exists(outputFull))
        {
            var confirmed = await AskYesNoAsync(
                "Replace Existing Database?",
                  "A file with this name already exists.\n\n"
                + "Continuing will replace that file with the combined database.\n\n"
                + "Are you sure you want to continue?");

            if (!confirmed)
                return;
        }

        var outputDirectory =
            Path.GetDirectoryName(outputFull);

        if (string.IsNullOrWhiteSpace(outputDirectory) ||
            !Directory.Exists(outputDirectory))
        {
            await ShowMessageAsync(
                "Invalid Output Directory",
                "The selected output directory does not exist.");

            return;
        }

        // The working file sits in the output directory, so the final move stays on the same
        // volume. The GUID keeps its name unique, and the leading dot hides it on Unix-like
        // systems.
        var workingPath =
            Path.Combine(
                outputDirectory,
                ".ContactsAppend_" + Guid.NewGuid().ToString("N") + ".db");

        try
        {
            // The order matters: copy, then upgrade the schema, then insert, so every change
            // happens in the working copy.
            CopySqliteDatabase(destinationPath, workingPath);
            UpgradeContactsDatabaseSchema(workingPath);
            
            var appendedCount = AppendRecords(
                workingPath,
                _incomingRecords,
                mappings);

            // Pooled connections can keep the working file open after disposal. Clearing the pools
            // releases it before the move.
            SqliteConnection.ClearAllPools();

            // overwrite is true because replacing an existing file was confirmed above.
            File.Move(
                workingPath,
                outputFull,
                overwrite: true);

            await ShowMessageAsync(
                "Append Complete", "The combined database was created successfully.\n\n"
                               + $"{appendedCount} records were added.\n\n"
                + outputFull);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(
                "Append Failed", "The files could not be appended.\n\n"
                             + "The original destination database was not modified by the "
                             + "append operation.\n\n"
                + ex.Message);
        }
        finally
        {
            // After a successful move the working file no longer exists, so this deletes it only
            // after a failure.
            if (File.Exists(workingPath))
            {
                try
                {
                    File.Delete(workingPath);
                }
                catch
                {
                    // Cleanup only. Do not fail after success.
                }
            }
        }
    }
    
    /// <summary>
    /// SQLite's online backup copies the whole database, schema included, into the working file and
    /// creates that file if needed. The original is opened read-only.
    /// </summary>
    private static void CopySqliteDatabase(
        string originalPath,
        string workingPath)
    {
        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = originalPath,
            Mode = SqliteOpenMode.ReadOnly
        };

        using var source =
            new SqliteConnection(sourceBuilder.ToString());

        var destinationBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = workingPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        };

        using var destination =
            new SqliteConnection(destinationBuilder.ToString());

        source.Open();
        destination.Open();

        source.BackupDatabase(destination);
    }

    /// <summary>
    /// Adds each DestinationFields column that the Contacts table lacks, so the INSERT naming all
    /// of them succeeds on databases made with fewer columns. Existing and extra columns are left
    /// as they are.
    /// </summary>
    private static void UpgradeContactsDatabaseSchema(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWrite
        };

        using var connection =
            new SqliteConnection(builder.ToString());

        connection.Open();

        var columns =
            new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "PRAGMA table_info(Contacts)";

            using var reader =
                command.ExecuteReader();

            while (reader.Read())
                columns.Add(reader.GetString(1));
        }

        foreach (var column in DestinationFields)
        {
            if (columns.Contains(column))
                continue;

            using var command =
                connection.CreateCommand();

            // FollowUp is added as an INTEGER with default 0, matching the integer written by
            // ConvertFollowUp. Every other column is added as TEXT.
            command.CommandText =
                column == "FollowUp"
                    ? "ALTER TABLE Contacts ADD COLUMN FollowUp INTEGER DEFAULT 0"
                    : $"ALTER TABLE Contacts ADD COLUMN \"{column}\" TEXT";

            command.ExecuteNonQuery();
        }
    }
    
    /// <summary>
    /// Builds one row from one source record. Missing and blank source values are skipped, and
    /// values trimmed. When two incoming fields map to the same destination, their values are
    /// joined with a space in the order the mappings are enumerated. For example, First "Ann" and
    /// Last "Lee" both mapped to Name give "Ann Lee" when First comes first.
    /// </summary>
    private static Dictionary<string, string> BuildMappedRecord(
        Dictionary<string, string> sourceValues,
        Dictionary<string, string> mappings)
    {
        var record =
            new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

        foreach (var mapping in mappings)
        {
            var incomingField = mapping.Key;
            var destinationField = mapping.Value;

            if (IsContactIdField(destinationField))
                continue;

            if (!sourceValues.TryGetValue(
                    incomingField,
                    out var sourceValue))
                continue;

            if (string.IsNullOrWhiteSpace(sourceValue))
                continue;

            var trimmedValue = sourceValue.Trim();

            // A destination already filled by an earlier mapping receives the new value after a
            // space rather than being replaced.
            if (record.TryGetValue(
                    destinationField,
                    out var existingValue) &&
                !string.IsNullOrWhiteSpace(existingValue))
            {
                record[destinationField] =
                    existingValue + " " + trimmedValue;
            }
            else
            {
                record[destinationField] = trimmedValue;
            }
        }
        return record;
    }

    /// <summary>
    /// Inserts every record through one reused command inside one transaction and returns the
    /// number of rows inserted. That number always equals records.Count, because a record whose
    /// mapped values are all blank still inserts a row of empty strings.
    /// </summary>
    private static int AppendRecords(
        string databasePath,
        List<Dictionary<string, string>> records,
        Dictionary<string, string> mappings)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite
        };

        using var connection =
            new SqliteConnection(builder.ToString());

        connection.Open();

        using var transaction =
            connection.BeginTransaction();

        // ContactID is not in the column list, so its value comes from the table's own definition.
        var columns =
            string.Join(
                ", ",
                DestinationFields.Select(
                    field => $"\"{field}\""));

        var parameters =
            string.Join(
                ", ",
                DestinationFields.Select(
                    field => $"${field}"));

        using var insert =
            connection.CreateCommand();

        insert.Transaction = transaction;

        insert.CommandText =
              $"INSERT INTO Contacts ({columns}) "
            + $"VALUES ({parameters})";

        // Each parameter is created once here. Only its Value changes per record below.
        foreach (var field in DestinationFields)
            insert.Parameters.AddWithValue($"${field}", "");

        var appendedCount = 0;

        foreach (var incomingRecord in records)
        {
            var mappedRecord =
                BuildMappedRecord(
                    incomingRecord,
                    mappings);

            // Unmapped columns get "" rather than NULL.
            foreach (var field in DestinationFields)
            {
                var value =
                    mappedRecord.TryGetValue(
                        field,
                        out var appendedValue)
                        ? appendedValue
                        : "";

                // FollowUp receives an integer from ConvertFollowUp. Every other column receives
                // text.
                if (field == "FollowUp")
                {
                    insert.Parameters["$FollowUp"].Value =
                        ConvertFollowUp(value);
                }
                else
                {
                    insert.Parameters[$"${field}"].Value =
                        value;
                }
            }

            insert.ExecuteNonQuery();
            appendedCount++;
        }

        // Nothing becomes visible until this commit. If an insert throws first, the exception
        // reaches Append_Click, and the working file is deleted there.
        transaction.Commit();
        return appendedCount;
    }

    /// <summary>
    /// Trims whitespace, then brace and bracket characters, then lowercases. " {True} " gives 1. "{
    /// yes }" gives 0, because the inner spaces remain after the trim. "", "no" and "x" give 0.
    /// </summary>
    private static int ConvertFollowUp(string value)
    {
        var normalized =
            value.Trim().Trim('{', '}', '[', ']')
                .ToLowerInvariant();

        return normalized is "1" or "true" or "yes" or "y" or "checked"
            ? 1
            : 0;
    }

    private async Task ShowMessageAsync(
        string title,
        string message)
    {
        var dialog = CreateDialog(title, message);

        // The cast depends on CreateDialog always setting a StackPanel as the Content.
        var panel =
            (StackPanel)dialog.Content!;

        var okButton = new Button
        {
            Content = "OK",
            Width = 90,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };

        okButton.Click += (_, _) => dialog.Close();

        panel.Children.Add(okButton);

        // Awaiting keeps the calling handler paused until the dialog is closed.
        await dialog.ShowDialog(this);
    }

    private async Task<bool> AskYesNoAsync(
        string title,
        string message)
    {
        var dialog = CreateDialog(title, message);

        var panel =
            (StackPanel)dialog.Content!;

        var buttons =
            new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Spacing = 15
            };

        var yesButton =
            new Button
            {
                Content = "Yes",
                Width = 90
            };

        var noButton =
            new Button
            {
                Content = "No",
                Width = 90
            };

        yesButton.Click +=
            (_, _) => dialog.Close(true);

        noButton.Click +=
            (_, _) => dialog.Close(false);

        buttons.Children.Add(yesButton);
        buttons.Children.Add(noButton);
        panel.Children.Add(buttons);

        // Closing the dialog with the window's own close button returns false, the default for
        // bool.
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Builds the dialog window with a StackPanel that holds the wrapped message. Callers add their
    /// buttons to that panel before showing it.
    /// </summary>
    private static Window CreateDialog(
        string title,
        string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 470,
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

        dialog.Content = panel;

        return dialog;
    }
}
