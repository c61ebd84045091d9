/*
 * Drives the import window. The user picks a source file; the window reads it into rows of
 * strings, picks a heading row, turns each later row into a dictionary keyed by heading, and
 * offers the non-empty headings as source fields. Assigning moves the checked source fields and
 * one destination name out of their lists into a mapping, and removing the mapping moves them
 * back. Creating a database joins each record's mapped values and writes them into a new Contacts
 * table in a hidden temporary file beside the chosen destination, then renames that file into
 * place. Choosing another local file resets all lists and mappings first.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ExcelDataReader;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic.FileIO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace CustomContactsMac.Views;

public partial class ImportDatabase : Window
{
    /// <summary>
    /// Destination choices, in the order the combo box shows them. The constructor and
    /// ResetMappings refill the combo box from this list, so removed entries come back in this
    /// order.
    /// </summary>
    private static readonly string[] DestinationNames =
    [
        "Name",
        "Role",
        "Company",
        "Address Line 1",
        "Address Line 2",
        "City State Zip",
        "Email",
        "Phone Number",
        "Website",
        "Where You Met Them",
        "What They Do",
        "About What"
    ];

    /// <summary>
    /// Maps each destination display name to its column in the created Contacts table.
    /// CreateAndPopulateDatabase only reads the columns it lists, so these values must match them;
    /// BuildMappedRecord skips any destination missing from this dictionary.
    /// </summary>
    private static readonly Dictionary<string, string> DatabaseFieldNames = new()
    {
        ["Name"] = "Name",
        ["Role"] = "Role",
        ["Company"] = "Company",
        ["Address Line 1"] = "AddressLine1",
        ["Address Line 2"] = "AddressLine2",
        ["City State Zip"] = "CityStateZip",
        ["Email"] = "Email",
        ["Phone Number"] = "Phone",
        ["Website"] = "Website",
        ["Where You Met Them"] = "WhereMet",
        ["What They Do"] = "WhatTheyDo",
        ["About What"] = "AboutWhat"
    };

    /// <summary>
    /// Source headings that can still be assigned. A field leaves this list when it is assigned and
    /// returns when its mapping is removed.
    /// </summary>
    private readonly ObservableCollection<SourceField> _sourceFields = [];
    /// <summary>
    /// Destination names not used yet, so each destination is the target of at most one mapping at
    /// a time.
    /// </summary>
    private readonly ObservableCollection<string> _destinationFields = [];
    /// <summary>
    /// Checkbox rows for the mappings list. Each item holds the FieldMapping it shows, so removal
    /// can find the matching entry in _fieldMappings.
    /// </summary>
    private readonly ObservableCollection<DisplayedFieldMapping> _displayedMappings = [];
    private readonly List<FieldMapping> _fieldMappings = [];
    /// <summary>
    /// One dictionary per data row that has values, keyed case-insensitively by trimmed heading.
    /// ID-like columns are kept here even though they are never offered for mapping.
    /// </summary>
    private readonly List<Dictionary<string, string>> _sourceRecords = [];

    private string _selectedFilePath = "";

    public ImportDatabase()
    {
        InitializeComponent();

        // The controls show these collections directly, so adding or removing items updates the
        // lists with no further calls.
        lstSourceFields.ItemsSource = _sourceFields;
        cboDestinationField.ItemsSource = _destinationFields;
        lstFieldMappings.ItemsSource = _displayedMappings;

        foreach (var destinationName in DestinationNames)
            _destinationFields.Add(destinationName);
    }

    /// <summary>
    /// Loads the chosen file. It clears the previous state, shows the file type, reads rows through
    /// LoadSourceFile, and enables creation only when at least one record was found. Any read
    /// failure, including an .odb that is not a valid zip archive, lands in the catch and leaves
    /// the window with no records.
    /// </summary>
    private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select File to Import",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Supported Files")
                {
                    Patterns = new[] { "*.db", "*.odb", "*.csv", "*.tsv", "*.xlsx", "*.xls", "*.ods" }
                },
                new FilePickerFileType("All Files")
                {
                    Patterns = new[] { "*" }
                }
            }
        });

        if (files.Count == 0)
            return;

        var file = files[0];
        // TryGetLocalPath gives null when the picked item has no file system path, and the readers
        // below need one.
        var path = file.TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(path))
        {
            await ShowMessageAsync("File Error", "Please select a local file.");
            return;
        }

        // Resetting before recording the new path means mappings made against the previous file's
        // headings never carry over to this one.
        ResetMappings();

        _selectedFilePath = path;
        txtSourceFile.Text = path;
        txtRecordsFound.Text = "";
        txtFileType.Text = "";
        btnOdbInstructions.IsVisible = false;
        btnCreateDatabase.IsEnabled = false;

        var extension = Path.GetExtension(path).ToLowerInvariant();

        try
        {
            // Base files are not read. This branch leaves creation disabled and only shows the
            // detected engine and the conversion button.
            if (extension == ".odb")
            {
                txtFileType.Text = DetectOdbDatabaseType(path);
                txtRecordsFound.Text = "Conversion required";
                btnOdbInstructions.IsVisible = true;
                return;
            }

            txtFileType.Text = extension switch
            {
                ".db" => "SQLite Database",
                ".csv" => "CSV File",
                ".tsv" => "Tab-Separated File",
                ".xlsx" => "Microsoft Excel Workbook",
                ".xls" => "Microsoft Excel Workbook (Legacy)",
                ".ods" => "OpenDocument Spreadsheet",
                _ => "Unsupported File Type"
            };

            // Unknown extensions stop here with txtRecordsFound left empty and creation still
            // disabled.
            if (!new[] { ".db", ".csv", ".tsv", ".xlsx", ".xls", ".ods" }.Contains(extension))
            {
                await ShowMessageAsync(
                    "Unsupported File",
                    "This file type cannot be imported.");
                return;
            }

            LoadSourceFile(path, extension);
            txtRecordsFound.Text = _sourceRecords.Count.ToString();
            btnCreateDatabase.IsEnabled = _sourceRecords.Count > 0;
        }
        catch (Exception ex)
        {
            // Clearing here discards any rows read before the failure, so Create cannot run on
            // partial data.
            _sourceRecords.Clear();
            _sourceFields.Clear();
            txtRecordsFound.Text = "Unable to read";
            btnCreateDatabase.IsEnabled = false;

            await ShowMessageAsync(
                "Unable to Read Source File",
                ex.Message);
        }
    }

    /// <summary>
    /// Returns the window to its unmapped state: every destination is available again in its
    /// original order and the mappings panel is hidden.
    /// </summary>
    private void ResetMappings()
    {
        _sourceFields.Clear();
        _sourceRecords.Clear();
        _fieldMappings.Clear();
        _displayedMappings.Clear();
        _destinationFields.Clear();

        foreach (var destinationName in DestinationNames)
            _destinationFields.Add(destinationName);

        cboDestinationField.SelectedIndex = -1;
        grpAssignedMappings.IsVisible = false;
    }

    /// <summary>
    /// Turns the raw rows into _sourceRecords and _sourceFields, ignoring rows above the heading
    /// row and columns without a heading. Example: rows [Contacts], [First, Last], [Ann, Lee], [ ,
    /// ] give heading row index 1 and one record {First: Ann, Last: Lee}, and both headings are
    /// offered.
    /// </summary>
    private void LoadSourceFile(string path, string extension)
    {
        var rows = extension switch
        {
            ".csv" => ReadDelimited(path, ","),
            ".tsv" => ReadDelimited(path, "\t"),
            ".xlsx" or ".xls" => ReadExcel(path),
            ".ods" => ReadOds(path),
            ".db" => ReadSqlite(path),
            _ => []
        };

        // The heading row is the first row with at least two non-blank cells, which skips a
        // one-cell title line above the table. If no row has two filled cells, the file yields no
        // records and no fields.
        var headingRowIndex = rows.FindIndex(row => row.Count(v => !string.IsNullOrWhiteSpace(v)) >= 2);

        if (headingRowIndex < 0)
            return;

        var headings = rows[headingRowIndex]
            .Select(s => s.Trim())
            .ToArray();

        // Tracks, for each heading column, whether any data row had a value there. Columns that
        // are empty in every row are not offered as source fields.
        var hasValuesInColumn = new bool[headings.Length];

        for (int rowIndex = headingRowIndex + 1; rowIndex < rows.Count; rowIndex++)
        {
            var values = rows[rowIndex];

            if (values.All(string.IsNullOrWhiteSpace))
                continue;

            var sourceValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (int column = 0; column < headings.Length; column++)
            {
                var heading = headings[column];

                if (string.IsNullOrWhiteSpace(heading))
                    continue;

                // Short rows are padded with empty strings, and cells past the last heading are
                // ignored.
                var value = column < values.Length
                    ? values[column].Trim()
                    : "";

                // Headings that repeat, even with different case, share one key, so the value from
                // the rightmost such column is the one kept.
                sourceValues[heading] = value;

                if (!string.IsNullOrWhiteSpace(value))
                    hasValuesInColumn[column] = true;
            }

            // A row whose only values sit under blank headings has no filled value and is not
            // counted.
            if (sourceValues.Values.Any(v => !string.IsNullOrWhiteSpace(v)))
                _sourceRecords.Add(sourceValues);
        }

        for (int column = 0; column < headings.Length; column++)
        {
            // ID-like columns are not offered, because the created table numbers its rows itself
            // through its AUTOINCREMENT ContactID.
            if (!hasValuesInColumn[column] ||
                string.IsNullOrWhiteSpace(headings[column]) ||
                IsContactIdField(headings[column]))
            {
                continue;
            }

            // A duplicated heading is offered only once, matching the case-insensitive record
            // keys.
            if (_sourceFields.Any(s => s.Name.Equals(headings[column], StringComparison.OrdinalIgnoreCase)))
                continue;

            _sourceFields.Add(new SourceField { Name = headings[column] });
        }
    }

    /// <summary>
    /// Compares the name after dropping every character that is not a letter or digit and
    /// lower-casing the rest. "Contact ID", "contact_id" and "Record Number" all match; "ID" and
    /// "Record No" do not.
    /// </summary>
    static bool IsContactIdField(string fieldName)
    {
        var normalizedName = new string(fieldName
            .Where(char.IsLetterOrDigit)
            .ToArray()).ToLowerInvariant();

        return normalizedName is
            "contactid" or
            "recordid" or
            "recordnumber";
    }

    /// <summary>
    /// Reads a delimited text file into rows, honouring quoted fields so that a delimiter inside
    /// quotes stays part of the value. No heading detection happens here, and rows can differ in
    /// length.
    /// </summary>
    static List<string[]> ReadDelimited(string path, string delimiter)
    {
        var rows = new List<string[]>();
        using var parser = new TextFieldParser(path);
        parser.TextFieldType = FieldType.Delimited;
        parser.SetDelimiters(delimiter);
        parser.HasFieldsEnclosedInQuotes = true;
        while (!parser.EndOfData)
        {
            var fields = parser.ReadFields();
            if (fields != null) rows.Add(fields);
        }
        return rows;
    }

    static List<string[]> ReadExcel(string path)
    {
        // ExcelDataReader needs the code page encodings registered to read legacy .xls files, and
        // .NET does not provide them by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var rows = new List<string[]>();

        // FileShare.ReadWrite lets the workbook be read while another program still has it open
        // for writing.
        using var stream = File.Open(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);

        using var reader = ExcelReaderFactory.CreateReader(stream);

        // Only the first worksheet is read, because the reader is never moved on to a next result
        // set.
        while (reader.Read())
        {
            var values = new string[reader.FieldCount];

            for (int column = 0; column < reader.FieldCount; column++)
            {
                // Null cells become empty strings. Other values are converted with the invariant
                // culture, so numbers and dates do not depend on the user's locale.
                values[column] = Convert.ToString(
                    reader.GetValue(column),
                    CultureInfo.InvariantCulture) ?? "";
            }

            rows.Add(values);
        }

        return rows;
    }

    /// <summary>
    /// Opens the SQLite file read-only and reads its alphabetically first user table. The column
    /// names are emitted as the first row, so LoadSourceFile finds them as headings when the table
    /// has at least two columns.
    /// </summary>
    static List<string[]> ReadSqlite(string path)
    {
        var rows = new List<string[]>();

        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly
        };

        using var connection = new SqliteConnection(csb.ToString());
        connection.Open();

        using var tableCommand = connection.CreateCommand();
        tableCommand.CommandText = """
        SELECT name
        FROM sqlite_master
        WHERE type = 'table'
          AND name NOT LIKE 'sqlite_%'
        ORDER BY name
        LIMIT 1
        """;

        // A file with no user tables returns no rows, which LoadSourceFile treats as nothing
        // found.
        var tableName = tableCommand.ExecuteScalar() as string;

        if (string.IsNullOrWhiteSpace(tableName))
            return rows;

        // Doubling any embedded quotes keeps the table name a single quoted identifier, whatever
        // characters it contains.
        var escapedTableName = tableName.Replace("\"", "\"\"");

        using var dataCommand = connection.CreateCommand();
        dataCommand.CommandText = $"SELECT * FROM \"{escapedTableName}\"";

        using var sqliteReader = dataCommand.ExecuteReader();

        var headings = new string[sqliteReader.FieldCount];

        for (int column = 0; column < sqliteReader.FieldCount; column++)
            headings[column] = sqliteReader.GetName(column);

        rows.Add(headings);

        while (sqliteReader.Read())
        {
            var values = new string[sqliteReader.FieldCount];

            for (int column = 0; column < sqliteReader.FieldCount; column++)
            {
                // Null columns become empty strings, matching the other readers.
                values[column] = sqliteReader.IsDBNull(column)
                    ? ""
                    : Convert.ToString(
                        sqliteReader.GetValue(column),
                        CultureInfo.InvariantCulture) ?? "";
            }

            rows.Add(values);
        }

        return rows;
    }

    /// <summary>
    /// Reads the first table of an OpenDocument spreadsheet straight from the content.xml inside
    /// its zip archive, expanding the format's repeat attributes. Each row is capped at 1000
    /// columns and the whole sheet at 100000 rows.
    /// </summary>
    static List<string[]> ReadOds(string path)
    {
        var rows = new List<string[]>();

        using var archive = ZipFile.OpenRead(path);

        var content = archive.GetEntry("content.xml")
                      ?? throw new InvalidDataException("ODS content.xml was not found.");

        using var stream = content.Open();

        var document = XDocument.Load(stream);

        XNamespace table =
            "urn:oasis:names:tc:opendocument:xmlns:table:1.0";

        XNamespace text =
            "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

        var sheet = document
            .Descendants(table + "table")
            .FirstOrDefault();

        if (sheet is null)
            return rows;

        foreach (var rowElement in sheet.Elements(table + "table-row"))
        {
            var values = new List<string>();

            foreach (var cell in rowElement.Elements())
            {
                // Covered cells, which sit under a merged cell, still take a column position, so
                // the cells after them keep their column index.
                if (cell.Name != table + "table-cell" &&
                    cell.Name != table + "covered-table-cell")
                {
                    continue;
                }

                // A run of identical cells is stored once with a repeat count. For example, a
                // repeat of 3 on a cell reading x adds x three times.
                var repeat = ParseRepeat(
                    cell.Attribute(table + "number-columns-repeated")?.Value);

                // A cell with several paragraphs has them joined by newlines.
                var cellText = string.Join(
                    "\n",
                    cell.Descendants(text + "p").Select(p => p.Value));

                // When a cell has no paragraph text, its office:value attribute is used instead,
                // so a cell that holds only a value still yields something.
                if (string.IsNullOrWhiteSpace(cellText))
                {
                    cellText = cell.Attribute(
                        XName.Get(
                            "value",
                            "urn:oasis:names:tc:opendocument:xmlns:office:1.0"))?.Value ?? "";
                }

                // One repeated cell can claim many columns. This cap stops any row growing past
                // 1000 entries and ends the cell loop for the row once the cap is reached.
                int maxColumnsToAdd = 1000 - values.Count;

                if (maxColumnsToAdd <= 0)
                    break;

                for (int i = 0; i < Math.Min(repeat, maxColumnsToAdd); i++)
                    values.Add(cellText);
            }

            var completedRowValues = values.ToArray();

            var rowRepeat = ParseRepeat(
                rowElement.Attribute(table + "number-rows-repeated")?.Value);

            // A blank row is added only once, whatever its repeat count, so a long run of empty
            // rows cannot use up the row cap. LoadSourceFile skips such rows anyway.
            if (completedRowValues.All(string.IsNullOrWhiteSpace))
                rowRepeat = 1;

            // Repeated rows share the same array instance; nothing later changes it.
            for (int repeatIndex = 0; repeatIndex < rowRepeat && rows.Count < 100000; repeatIndex++)
                rows.Add(completedRowValues);

            if (rows.Count >= 100000)
                break;
        }

        return rows;
    }

    /// <summary>
    /// A missing or non-numeric attribute means one copy. Numbers are clamped to the range 1 to
    /// 100000, so "0" or "-5" give 1 and "200000" gives 100000.
    /// </summary>
    static int ParseRepeat(string? value)
    {
        if (!int.TryParse(value, out var repeat))
            return 1;

        return Math.Clamp(repeat, 1, 100_000);
    }

    /// <summary>
    /// Names the Base database engine by searching the lower-cased content.xml for connection URL
    /// prefixes. The embedded checks come first because their text also contains the generic
    /// "sdbc:" prefix. An archive without content.xml gives "Unknown ODB Database"; a file that is
    /// not a zip throws to the caller.
    /// </summary>
    static string DetectOdbDatabaseType(string path)
    {
        using var archive = ZipFile.OpenRead(path);

        var contentEntry = archive.GetEntry("content.xml");

        if (contentEntry is null)
            return "Unknown ODB Database";

        using var contentStream = contentEntry.Open();

        var document = XDocument.Load(contentStream);
        var content = document.ToString().ToLowerInvariant();

        if (content.Contains("sdbc:embedded:firebird"))
            return "LibreOffice Base - Firebird";

        if (content.Contains("sdbc:embedded:hsqldb"))
            return "LibreOffice Base - HSQLDB";

        if (content.Contains("sdbc:") || content.Contains("jdbc:"))
            return "LibreOffice Base - External Database";

        return "LibreOffice Base Database";
    }

    private async void OdbInstructionsButton_Click(object? sender, RoutedEventArgs e)
    {
        await ShowMessageAsync(
            "How to Convert This File",
            """
            Open the database in LibreOffice Base.

            Open its contact table and export the records to a CSV file, making sure the first row contains the field names.

            Return here and import the CSV file.
            """);
    }

    /// <summary>
    /// Creates one mapping from all checked source fields to the chosen destination. The
    /// destination leaves the combo box and the fields leave the source list, so neither can be
    /// used in a second mapping until this one is removed.
    /// </summary>
    private async void AssignFieldButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectedSourceFields = _sourceFields
            .Where(field => field.IsSelected)
            .ToList();

        if (selectedSourceFields.Count == 0)
        {
            await ShowMessageAsync(
                "No Source Field Selected",
                "Please select at least one source field.");
            return;
        }

        if (cboDestinationField.SelectedItem is not string destinationField)
        {
            await ShowMessageAsync(
                "No Destination Field Selected",
                "Please select a destination field.");
            return;
        }

        var mapping = new FieldMapping
        {
            DestinationField = destinationField,
            SourceFields = selectedSourceFields.Select(field => field.Name).ToList()
        };

        _fieldMappings.Add(mapping);
        _destinationFields.Remove(destinationField);

        // The display text lists the sources in source-list order, which is also the order their
        // values are joined in the output, for example "First + Last   →   Name".
        _displayedMappings.Add(new DisplayedFieldMapping
        {
            Mapping = mapping,
            DisplayText = $"{string.Join(" + ", mapping.SourceFields)}   →   {destinationField}"
        });

        foreach (var sourceField in selectedSourceFields)
            _sourceFields.Remove(sourceField);

        // No destination stays selected afterwards, so the next assignment needs an explicit
        // choice.
        cboDestinationField.SelectedIndex = -1;
        grpAssignedMappings.IsVisible = true;
    }

    /// <summary>
    /// Undoes each checked mapping. Its source fields come back as new, unchecked SourceField items
    /// and its destination returns to the combo box. Both are appended to the end of their lists,
    /// so the original order is not restored.
    /// </summary>
    private async void RemoveMappingButton_Click(object? sender, RoutedEventArgs e)
    {
        var selectedMappings = _displayedMappings
            .Where(item => item.IsSelected)
            .ToList();

        if (selectedMappings.Count == 0)
        {
            await ShowMessageAsync(
                "No Mapping Selected",
                "Please check at least one mapping to remove.");
            return;
        }

        foreach (var mapping in selectedMappings)
        {
            _fieldMappings.Remove(mapping.Mapping);
            _displayedMappings.Remove(mapping);

            foreach (var sourceFieldName in mapping.Mapping.SourceFields)
                _sourceFields.Add(new SourceField { Name = sourceFieldName });

            _destinationFields.Add(mapping.Mapping.DestinationField);
        }

        // The panel is hidden only once no mappings remain.
        if (_fieldMappings.Count == 0)
            grpAssignedMappings.IsVisible = false;
    }

    /// <summary>
    /// Builds one output row. For each mapping it takes the non-blank, trimmed values of its source
    /// fields, joins them with single spaces and stores the result under the table column name.
    /// Example: First="Ann" and Last=" Lee " mapped to Name give Name="Ann Lee"; with Last blank
    /// the result is "Ann", and with both blank it is an empty string.
    /// </summary>
    private Dictionary<string, string> BuildMappedRecord(Dictionary<string, string> sourceValues)
    {
        var mappedValues = new Dictionary<string, string>();

        foreach (var mapping in _fieldMappings)
        {
            if (!DatabaseFieldNames.TryGetValue(mapping.DestinationField, out var destinationFieldName))
                continue;

            if (destinationFieldName == "ContactID")
                continue;

            var values = new List<string>();

            foreach (var sourceFieldName in mapping.SourceFields)
            {
                if (sourceValues.TryGetValue(sourceFieldName, out var value) &&
                    !string.IsNullOrWhiteSpace(value))
                {
                    values.Add(value.Trim());
                }
            }

            mappedValues[destinationFieldName] = string.Join(" ", values);
        }

        return mappedValues;
    }

    /// <summary>
    /// Writes the new database only to a path that does not exist yet and is not the source file.
    /// The rows go into a hidden temporary file in the destination folder, which is renamed into
    /// place only after all inserts have committed, so a failed import leaves no partial file under
    /// the chosen name.
    /// </summary>
    private async void CreateDatabaseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_selectedFilePath) || _sourceRecords.Count == 0)
        {
            await ShowMessageAsync(
                "No Source Records",
                "Please select a source file containing records.");
            return;
        }

        if (_fieldMappings.Count == 0)
        {
            await ShowMessageAsync(
                "No Field Mappings",
                "Please assign at least one importable destination field.");
            return;
        }

        var destinationFile = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Create New Contacts Database",
            SuggestedFileName = "Contacts.db",
            DefaultExtension = "db",
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType("SQLite Database")
                {
                    Patterns = ["*.db"]
                }
            ]
        });

        if (destinationFile is null)
            return;

        var destinationPath = destinationFile.TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            await ShowMessageAsync(
                "Invalid Destination",
                "A local database path is required.");
            return;
        }

        // Full paths are compared case-insensitively only on Windows, matching how that platform
        // treats file names.
        if (Path.GetFullPath(destinationPath)
            .Equals(Path.GetFullPath(_selectedFilePath),
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
        {
            await ShowMessageAsync(
                "Invalid Destination",
                "The destination cannot be the source file.");
            return;
        }

        // The picker's overwrite prompt is not relied on: any existing file is refused, even when
        // the user has confirmed replacing it.
        if (File.Exists(destinationPath))
        {
            await ShowMessageAsync(
                "Destination Already Exists",
                "For safety, please choose a new database filename. Existing databases will not be overwritten by Import.");
            return;
        }

        // The temporary file sits in the destination's folder, so the final File.Move is a rename
        // within one volume. The leading dot hides it in macOS and Linux file listings.
        var temporaryPath = Path.Combine(
            Path.GetDirectoryName(destinationPath)!,
            "." + Guid.NewGuid().ToString("N") + ".db");

        try
        {
            var importedCount = CreateAndPopulateDatabase(temporaryPath);
            // A pooled connection keeps the temporary file open after disposal, and Windows
            // refuses to move an open file, so the pools are cleared first.
            SqliteConnection.ClearAllPools();
            // File.Move without overwrite throws if a file has appeared at the destination in the
            // meantime, and that is reported as an import failure.
            File.Move(temporaryPath, destinationPath);

            await ShowMessageAsync(
                "Import Complete",
                $"The new database was created successfully.\n\n" +
                $"{importedCount} records were imported.\n\n" +
                $"{destinationPath}");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(
                "Import Failed",
                $"The import could not be completed.\n\n{ex.Message}");
        }
        finally
        {
            // After a successful move the temporary file no longer exists; after any failure it is
            // removed here. A failed delete is swallowed so it does not escape this async void
            // handler.
            if (File.Exists(temporaryPath))
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Creates the Contacts table in a new file and inserts one row per source record inside a
    /// single transaction. It returns the number inserted, which counts every record, even one
    /// whose mapped values are all empty. If an insert throws, the transaction is disposed without
    /// a commit, which rolls it back, and the exception goes to the caller.
    /// </summary>
    private int CreateAndPopulateDatabase(string path)
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate
        };

        using var connection = new SqliteConnection(csb.ToString());
        connection.Open();

        using var createTableCommand = connection.CreateCommand();
        // The table has more columns than the import fills. HowWellKnown, LastContact, FollowUp
        // and FollowUpDate are left NULL.
        createTableCommand.CommandText = """
        CREATE TABLE Contacts (
            ContactID INTEGER PRIMARY KEY AUTOINCREMENT,
            Name TEXT,
            Role TEXT,
            Company TEXT,
            AddressLine1 TEXT,
            AddressLine2 TEXT,
            CityStateZip TEXT,
            Email TEXT,
            Phone TEXT,
            Website TEXT,
            WhereMet TEXT,
            HowWellKnown TEXT,
            WhatTheyDo TEXT,
            LastContact TEXT,
            FollowUp INTEGER,
            FollowUpDate TEXT,
            AboutWhat TEXT
        )
        """;

        createTableCommand.ExecuteNonQuery();

        using var transaction = connection.BeginTransaction();

        // Must hold the same names as the values of DatabaseFieldNames; any mapped column missing
        // from this list is dropped.
        var columnNames = new[]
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
            "WhatTheyDo",
            "AboutWhat"
        };

        var columns = string.Join(", ", columnNames);
        var parameters = string.Join(", ", columnNames.Select(field => $"${field}"));

        using var insertCommand = connection.CreateCommand();
        insertCommand.Transaction = transaction;
        insertCommand.CommandText =
            $"INSERT INTO Contacts ({columns}) " +
            $"VALUES ({parameters})";

        // The parameters are created once and their values replaced for each record, so one
        // command serves every insert.
        foreach (var field in columnNames)
            insertCommand.Parameters.AddWithValue($"${field}", "");

        var importedCount = 0;

        foreach (var sourceRecord in _sourceRecords)
        {
            var mappedValues = BuildMappedRecord(sourceRecord);

            foreach (var field in columnNames)
            {
                // Unmapped columns get empty strings rather than NULL.
                insertCommand.Parameters[$"${field}"].Value =
                    mappedValues.TryGetValue(field, out var value)
                        ? value
                        : "";
            }

            insertCommand.ExecuteNonQuery();
            importedCount++;
        }

        transaction.Commit();
        return importedCount;
    }

    /// <summary>
    /// Shows the owning window, restores it to normal size and activates it before closing this
    /// one, so it returns to the front even if it was minimised.
    /// </summary>
    private void HomeButton_Click(object? sender, RoutedEventArgs e)
    {
        if (Owner is Window owner)
        {
            owner.Show();
            owner.WindowState = WindowState.Normal;
            owner.Activate();
        }

        Close();
    }

    /// <summary>
    /// Shows a fixed-width modal message owned by this window. The task completes when the user
    /// closes the dialog, so callers can await it before going on.
    /// </summary>
    private async System.Threading.Tasks.Task ShowMessageAsync(string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 470,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#42332B"),
            Foreground = Brush.Parse("#E9D5BE")
        };

        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 20
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = Brush.Parse("#E9D5BE"),
            TextWrapping = TextWrapping.Wrap
        });

        var okButton = new Button
        {
            Content = "OK",
            Width = 90,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };

        okButton.Click += (_, _) => dialog.Close();

        panel.Children.Add(okButton);

        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }
}
