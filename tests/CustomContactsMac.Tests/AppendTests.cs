/*
 * Drives the Append window from the main menu, answering each file picker from the queue that
 * Click fills. Every test picks a destination Contacts database and a source, checks how the
 * incoming columns are matched to database fields, and appends both into a separate output
 * database. The tests cover each sheet format and a database source, the order in which Append
 * refuses, clearing the mapping, and replacing an existing output only on Yes. Message boxes are
 * answered by caption, and their text comes back from Answer for the assertions.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CustomContactsMac.Views;
using static CustomContactsMac.Tests.Harness;

namespace CustomContactsMac.Tests;

public class AppendTests
{
    /// <summary>
    /// A header row and two records. The headings are in mixed case, so "name", "EMAIL" and
    /// "FollowUp" still match fields, while "Cell" has no field of that name and gets a picker.
    /// Dee's blank values are left out of .xls and .xlsx cells entirely.
    /// </summary>
    private static readonly string[][] People =
        [["name", "EMAIL", "Cell", "FollowUp"], ["Cy", "cy@x.org", "555", "yes"], ["Dee", "", "", ""]];

    /// <summary>
    /// The tests show one ComboBox for each incoming field that was not matched by name. Its Tag
    /// holds the column heading.
    /// </summary>
    private static List<ComboBox> Pickers(AppendDatabase window) =>
        window.Find<StackPanel>("FieldMappingPanel").Children.OfType<Grid>()
            .SelectMany(row => row.Children.OfType<ComboBox>()).ToList();

    private static string Status(AppendDatabase window) => window.Find<TextBlock>("txtFieldMatchStatus").Text!;

    /// <summary>The Append window with a destination of Ann and Bob and the given source chosen.</summary>
    private static AppendDatabase Load(string source, out string destination)
    {
        // Ann and Bob get ContactIDs 1 and 2, so appended records start at 3.
        destination = ContactsDb("contacts.db", "Ann", "Bob");
        var window = Open<AppendDatabase>("Append Another File to a Database");
        // The path is queued before the click so the fake storage provider hands it to the
        // destination picker.
        window.Click("btnBrowseDestination", destination);
        window.Click("btnBrowseSource", source);
        return window;
    }

    [AvaloniaFact]
    public void Only_a_Contacts_database_is_taken_as_the_destination()
    {
        var window = Open<AppendDatabase>("Append Another File to a Database");
        string other = Temp("other.db");
        // This table is named Contacts but has only a Name column, so the check looks past the
        // table name.
        Exec(other, "CREATE TABLE Contacts (Name TEXT);");
        window.Click("btnBrowseDestination", other);
        Assert.Contains("does not appear to be a Contacts database", window.Answer("OK"));
        // A refused destination leaves the text box empty rather than keeping the bad path.
        Assert.True(string.IsNullOrEmpty(window.Find<TextBox>("txtDestinationDatabase").Text));

        string valid = ContactsDb("contacts.db", "Ann");
        window.Click("btnBrowseDestination", valid);
        Assert.Equal(valid, window.Find<TextBox>("txtDestinationDatabase").Text);
    }

    [AvaloniaTheory]
    [InlineData(".csv")]
    [InlineData(".tsv")]
    [InlineData(".xlsx")]
    [InlineData(".xls")]
    [InlineData(".ods")]
    public void Each_sheet_type_is_matched_by_name_and_appended(string extension)
    {
        var window = Load(Sheet("new" + extension, People), out string destination);

        // Three of the four headings match by name. Only "Cell" is left over, which is why a
        // single picker follows.
        Assert.StartsWith("3 of 4 incoming fields matched", Status(window));
        var picker = Pickers(window).Single();
        Assert.Equal("Cell", picker.Tag);
        picker.SelectedItem = "Phone";
        string output = Temp("combined.db");
        // This button opens a save picker for the output database, and the chosen path is shown in
        // txtOutputDatabase.
        window.Click("Browse / Save As...", output);
        Assert.Equal(output, window.Find<TextBox>("txtOutputDatabase").Text);
        window.Click("Append");

        Assert.Contains("2 records were added.", window.Answer("OK"));
        // The IDs continue after the destination's two rows. Cy's "yes" becomes FollowUp 1, Dee's
        // blanks become empty text and 0, and Cy's Cell value lands in Phone through the picker
        // choice.
        Assert.Equal(["1|Ann|||0", "2|Bob|||0", "3|Cy|cy@x.org|555|1", "4|Dee|||0"],
            Rows(output, "SELECT ContactID, Name, Email, Phone, FollowUp FROM Contacts"));
        // The destination still has only its own two rows, so only the output file was written.
        Assert.Equal(2, Rows(destination, "SELECT * FROM Contacts").Count);
    }

    [AvaloniaFact]
    public void A_database_is_appended_and_the_output_opens_in_Browse_Print()
    {
        var window = Load(ContactsDb("new.db", "Cy", "Dee"), out _);
        // The source has the full Contacts schema, so all 16 columns other than ContactID match
        // and no picker is needed.
        Assert.StartsWith("16 of 16 incoming fields matched", Status(window));
        Assert.Empty(Pickers(window));
        window.Click("Browse / Save As...", Temp("combined.db"));
        window.Click("Append");
        window.Answer("OK");

        // OpenWindow sets the shared current path to the output before opening Browse / Print.
        var browse = BrowsePrintTests.OpenWindow(window.Find<TextBox>("txtOutputDatabase").Text);

        // The report shows four records: the destination's two plus the source's two.
        Assert.Equal(4, BrowsePrintTests.Shown(browse));
    }

    [AvaloniaFact]
    public void Clear_Fields_empties_the_mapping_so_Append_has_nothing_to_add()
    {
        var window = Load(Sheet("new.csv", People), out _);
        window.Click("Clear Fields");

        Assert.Empty(Pickers(window));
        // Clear Fields also hides the match status.
        Assert.False(window.Find<TextBlock>("txtFieldMatchStatus").IsVisible);
        window.Click("Browse / Save As...", Temp("combined.db"));
        window.Click("Append");
        Assert.Contains("Please assign at least one incoming field", window.Answer("OK"));
    }

    [AvaloniaFact]
    public void Append_refuses_what_is_missing_or_undecided_and_writes_nothing()
    {
        var window = Open<AppendDatabase>("Append Another File to a Database");
        window.Click("Append");
        // The refusals come in a fixed order: destination, then source, then output name, then any
        // undecided field.
        Assert.Contains("Please select a valid Contacts database", window.Answer("OK"));
        window.Click("btnBrowseDestination", ContactsDb("contacts.db", "Ann"));
        window.Click("Append");
        Assert.Contains("Please select the source file to add.", window.Answer("OK"));
        string source = Sheet("new.csv", People);
        window.Click("btnBrowseSource", source);
        window.Click("Append");
        Assert.Contains("Please choose a filename for the combined database.", window.Answer("OK"));

        string output = Temp("combined.db");
        window.Click("Browse / Save As...", output);
        window.Click("Append");
        // The message names each unmatched heading still left without a choice.
        Assert.Contains("Please choose a database field or Do Not Import for:\n\nCell", window.Answer("OK"));

        Pickers(window).Single().SelectedItem = "-- Do Not Import --";
        // With every field decided, the only remaining fault is an output path equal to the
        // source.
        window.Click("Browse / Save As...", source);
        window.Click("Append");
        Assert.Contains("cannot be the same as the incoming source file", window.Answer("OK"));
        // No refusal created the output file.
        Assert.False(File.Exists(output));
    }

    [AvaloniaFact]
    public void An_existing_output_is_replaced_only_on_Yes()
    {
        var window = Load(Sheet("new.csv", People), out _);
        // Choosing "Do Not Import" for Cell lets Append get past the mapping check.
        Pickers(window).Single().SelectedItem = "-- Do Not Import --";
        string output = ContactsDb("combined.db", "Old");
        window.Click("Browse / Save As...", output);

        window.Click("Append");
        // Answering No leaves the existing output as it was.
        Assert.Contains("already exists", window.Answer("No"));
        Assert.Equal(["Old"], Rows(output, "SELECT Name FROM Contacts"));

        window.Click("Append");
        window.Answer("Yes");
        Assert.Contains("2 records were added.", window.Answer("OK"));
        // After Yes the output holds only destination and source rows, with "Old" gone, so the
        // file is rebuilt rather than added to.
        Assert.Equal(["Ann", "Bob", "Cy", "Dee"], Rows(output, "SELECT Name FROM Contacts"));
    }

    [AvaloniaFact]
    public void Home_shows_the_main_menu_and_closes_the_window() =>
        AssertHomeShowsTheMainMenu<AppendDatabase>("Append Another File to a Database");
}
