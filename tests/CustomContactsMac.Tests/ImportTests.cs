/*
 * Drives the Import window: picks a source file, checks the detected file type and record count,
 * assigns one or more source fields to each destination field, and creates a new database from
 * them. The tests cover each sheet format with a title row and blank columns, a SQLite source that
 * then opens in Browse / Print, a LibreOffice Base file that must be converted first, joining and
 * removing mappings, and the order in which Create refuses.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CustomContactsMac.Views;
using static CustomContactsMac.Tests.Harness;

namespace CustomContactsMac.Tests;

public class ImportTests
{
    private static ImportDatabase Load(string path)
    {
        var window = Open<ImportDatabase>("Import Database");
        window.Click("Browse...", path);
        return window;
    }

    /// <summary>
    /// Lists only the source fields not yet assigned, because assigning removes a field from this
    /// list.
    /// </summary>
    private static List<SourceField> Fields(ImportDatabase window) =>
        window.Find<ListBox>("lstSourceFields").Items.Cast<SourceField>().ToList();

    /// <summary>
    /// Checks every listed source field with one of the given names, chooses the destination and
    /// clicks Assign, so several names make a joined mapping.
    /// </summary>
    private static void Assign(ImportDatabase window, string destination, params string[] sources)
    {
        foreach (var field in Fields(window).Where(f => sources.Contains(f.Name)))
            field.IsSelected = true;
        window.Find<ComboBox>("cboDestinationField").SelectedItem = destination;
        window.Click("Assign →");
    }

    [AvaloniaTheory]
    [InlineData(".csv")]
    [InlineData(".tsv")]
    [InlineData(".xlsx")]
    [InlineData(".xls")]
    [InlineData(".ods")]
    public void Each_sheet_type_lists_its_fields_and_imports_its_records(string extension)
    {
        // A title row comes before the headings. "Notes" has no values, the last column has no
        // heading, and the last row has a value only under that blank heading.
        string path = Sheet("people" + extension,
            ["Contacts export"],
            ["Contact ID", "Name", "Company", "Notes", ""],
            ["1", "Lee, Ann", "Acme", "", ""],
            ["2", "Bob", "", "", ""],
            ["", "", "", "", "under no heading"]);
        var window = Load(path);

        // Only the two records are counted. The title row is passed over, and the last row is not
        // counted because its only value has no heading.
        Assert.Equal("2", window.Find<TextBlock>("txtRecordsFound").Text);
        // Contact ID, the empty Notes column and the unheaded column are not offered as source
        // fields.
        Assert.Equal(["Name", "Company"], Fields(window).Select(f => f.Name));

        Assign(window, "Name", "Name");
        Assign(window, "Company", "Company");
        string created = Temp("created.db");
        window.Click("Create New Database", created);

        Assert.Contains("2 records were imported.", window.Answer("OK"));
        // Nothing keeps the created file open, which would make the move fail on Windows.
        Assert.DoesNotContain(created, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
        // "Lee, Ann" stays whole although it holds the delimiter. Bob's blank Company comes back
        // empty.
        Assert.Equal(["Lee, Ann|Acme", "Bob|"], Rows(created, "SELECT Name, Company FROM Contacts"));
    }

    [AvaloniaFact]
    public void A_SQLite_import_opens_in_Browse_Print()
    {
        var window = Load(ContactsDb("old.db", "Ann", "Bob"));
        Assert.Equal("SQLite Database", window.Find<TextBlock>("txtFileType").Text);
        Assign(window, "Name", "Name");
        // Destination captions are spaced words, while the source field is the raw SQLite column
        // name.
        Assign(window, "What They Do", "WhatTheyDo");
        string created = Temp("created.db");
        window.Click("Create New Database", created);
        window.Answer("OK");

        Assert.Equal(2, BrowsePrintTests.Shown(BrowsePrintTests.OpenWindow(created)));
        // Each imported field keeps its record's values: row 2 has Bob with "Bob works".
        Assert.Equal(["Bob|Bob works"], Rows(created, "SELECT Name, WhatTheyDo FROM Contacts WHERE ContactID = 2"));
    }

    [AvaloniaFact]
    public void A_Base_file_names_its_engine_and_shows_how_to_convert()
    {
        // A Base file is a zip whose content.xml names its embedded engine in connection-resource.
        string path = Temp("old.odb");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            writer.Write("<document-content connection-resource=\"sdbc:embedded:hsqldb\"/>");
        var window = Load(path);

        Assert.Equal("LibreOffice Base - HSQLDB", window.Find<TextBlock>("txtFileType").Text);
        Assert.Equal("Conversion required", window.Find<TextBlock>("txtRecordsFound").Text);
        // Create stays disabled because nothing can be read from this engine directly.
        Assert.False(window.Find<Button>("btnCreateDatabase").IsEnabled);
        window.Click("How to Convert This File");
        Assert.Contains("export the records to a CSV file", window.Answer("OK"));
    }

    [AvaloniaFact]
    public void Assign_joins_checked_fields_and_Remove_puts_them_back()
    {
        var window = Load(Sheet("names.csv", ["First", "Last", "Email"], ["Ann", "Lee", "ann@x.org"]));
        window.Click("Assign →");
        // Assign with nothing checked is refused.
        Assert.Contains("Please select at least one source field.", window.Answer("OK"));

        Assign(window, "Name", "First", "Last");
        var mappings = window.Find<ListBox>("lstFieldMappings").Items.Cast<DisplayedFieldMapping>().ToList();
        // Both checked fields form one mapping, shown joined with "+".
        Assert.Equal("First + Last   →   Name", mappings.Single().DisplayText);
        Assert.Equal(["Email"], Fields(window).Select(f => f.Name));
        // An assigned destination leaves the choices, so it cannot be mapped twice.
        Assert.DoesNotContain("Name", window.Find<ComboBox>("cboDestinationField").Items);

        mappings[0].IsSelected = true;
        window.Click("Remove Mapping");
        // Removing the mapping returns First and Last after Email and offers Name again.
        Assert.Equal(["Email", "First", "Last"], Fields(window).Select(f => f.Name));
        Assert.Contains("Name", window.Find<ComboBox>("cboDestinationField").Items);

        Assign(window, "Name", "First", "Last");
        string created = Temp("joined.db");
        window.Click("Create New Database", created);
        window.Answer("OK");
        // The joined fields are stored with a space between them, and the unassigned Email stays
        // empty.
        Assert.Equal(["Ann Lee|"], Rows(created, "SELECT Name, Email FROM Contacts"));
    }

    [AvaloniaFact]
    public void Create_refuses_without_records_or_mappings_and_over_any_existing_file()
    {
        var window = Open<ImportDatabase>("Import Database");
        window.Click("Create New Database");
        // The refusals come in order: no source, no mapping, destination equal to source, then an
        // existing file.
        Assert.Contains("Please select a source file containing records.", window.Answer("OK"));

        string source = Sheet("people.csv", ["Name", "Company"], ["Ann", "Acme"]);
        window.Click("Browse...", source);
        window.Click("Create New Database");
        Assert.Contains("Please assign at least one importable destination field.", window.Answer("OK"));

        Assign(window, "Name", "Name");
        window.Click("Create New Database", source);
        Assert.Contains("The destination cannot be the source file.", window.Answer("OK"));

        string existing = ContactsDb("existing.db", "Old");
        window.Click("Create New Database", existing);
        // Unlike Append, Import refuses any existing output outright rather than asking, and the
        // file is left untouched.
        Assert.Contains("please choose a new database filename", window.Answer("OK"));
        Assert.Equal(["Old"], Rows(existing, "SELECT Name FROM Contacts"));
    }

    [AvaloniaFact]
    public void Home_shows_the_main_menu_and_closes_the_window() =>
        AssertHomeShowsTheMainMenu<ImportDatabase>("Import Database");
}
