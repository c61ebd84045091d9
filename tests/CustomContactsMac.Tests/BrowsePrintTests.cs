/*
 * Opens the Browse / Print window on whatever path is stored in the shared DatabaseState. Shown
 * counts records by the Border children of ReportContent, and ReportText collects the text of
 * every TextBlock below it. The tests cover a database carried over from Input / Edit, the prompt
 * that appears when no database is open, filtering by ID range, follow-ups and keyword, refusal of
 * bad search input, switching to another file, and printing to an HTML file with no browser to be
 * found.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using CustomContactsMac.Views;
using static CustomContactsMac.Tests.Harness;

namespace CustomContactsMac.Tests;

public class BrowsePrintTests
{
    internal static Output_Contact_Data OpenWindow(string? database)
    {
        // The window reads this static path when it opens. A null path makes it ask whether to
        // open a database.
        DatabaseState.CurrentDatabasePath = database;
        return Open<Output_Contact_Data>("Browse / Print Database");
    }

    internal static int Shown(Output_Contact_Data window) =>
        window.Find<StackPanel>("ReportContent").Children.OfType<Border>().Count();

    private static string ReportText(Output_Contact_Data window) =>
        string.Join("\n", window.Find<StackPanel>("ReportContent").GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    [AvaloniaFact]
    public void The_database_opened_in_Input_Edit_is_browsed()
    {
        string path = ContactsDb("shared.db", "Ann", "Bob", "Cy");
        DatabaseState.CurrentDatabasePath = null;
        var edit = Open<Input_Edit_Contact_Data>("(Typed) Input / Edit Database");
        // Opening a database in Input / Edit stores it as the shared current path.
        edit.Click("Open Database", path);
        edit.Answer("OK");

        var browse = Open<Output_Contact_Data>("Browse / Print Database");

        // Browse / Print picks up that path, so no prompt appears and all three records are shown.
        Assert.Null(browse.Dialog());
        Assert.Equal(3, Shown(browse));
        Assert.Contains("Bob", ReportText(browse));
    }

    [AvaloniaFact]
    public void With_no_database_No_returns_to_the_main_menu_and_Yes_opens_one()
    {
        var declined = OpenWindow(null);
        var home = declined.Owner!;
        Assert.Contains("No contact database is currently open", declined.Answer("No"));
        // No hides this window and shows the main menu again.
        Assert.False(declined.IsVisible);
        Assert.True(home.IsVisible);

        string path = ContactsDb("picked.db", "Ann", "Bob");
        var window = OpenWindow(null);
        // Yes opens a file picker, answered here with the queued path.
        window.Answer("Yes", path);

        Assert.Equal(path, DatabaseState.CurrentDatabasePath);
        Assert.Equal(2, Shown(window));
    }

    [AvaloniaFact]
    public void Range_follow_ups_and_keyword_filter_the_report()
    {
        string path = ContactsDb("filter.db", "Ann", "Bob", "Cy", "Dee");
        // Cy's WhatTheyDo is blanked so a keyword match for Cy can only come from AboutWhat. Bob
        // and Dee are the follow-ups.
        Exec(path, "UPDATE Contacts SET FollowUp = 1 WHERE Name IN ('Bob', 'Dee');" +
                   "UPDATE Contacts SET WhatTheyDo = '', AboutWhat = 'GARDEN party' WHERE Name = 'Cy';");
        var window = OpenWindow(path);

        window.Find<RadioButton>("rbIDRange").IsChecked = true;
        window.Find<TextBox>("txtFromID").Text = "2";
        window.Find<TextBox>("txtToID").Text = "3";
        window.Click("Update Search");
        // The range is inclusive: IDs 2 through 3 give Bob and Cy.
        Assert.Equal(2, Shown(window));
        Assert.Contains("Cy", ReportText(window));

        window.Find<RadioButton>("rbFollowUps").IsChecked = true;
        window.Click("Update Search");
        // The follow-up filter ignores the ID boxes and returns Bob and Dee.
        Assert.Equal(2, Shown(window));
        Assert.Contains("Dee", ReportText(window));

        window.Find<RadioButton>("rbKeyword").IsChecked = true;
        window.Find<TextBox>("txtKeyword").Text = " garden ";
        window.Click("Update Search");
        // The keyword " garden " still matches "GARDEN party", so it is trimmed and compared
        // without regard to case. No other record contains it.
        Assert.Equal(1, Shown(window));
        Assert.Contains("Cy", ReportText(window));
    }

    [AvaloniaFact]
    public void Bad_search_input_is_refused_with_a_message()
    {
        var window = OpenWindow(ContactsDb("bad.db", "Ann"));

        window.Find<RadioButton>("rbIDRange").IsChecked = true;
        window.Find<TextBox>("txtFromID").Text = "5";
        window.Find<TextBox>("txtToID").Text = "2";
        window.Click("Update Search");
        // A From ID above the To ID is refused.
        Assert.Contains("cannot be greater", window.Answer("OK"));

        window.Find<TextBox>("txtToID").Text = "x";
        window.Click("Update Search");
        // A non-numeric To ID is refused with a different message.
        Assert.Contains("valid Contact ID numbers", window.Answer("OK"));

        window.Find<RadioButton>("rbKeyword").IsChecked = true;
        window.Find<TextBox>("txtKeyword").Text = " ";
        window.Click("Update Search");
        Assert.Contains("enter a keyword", window.Answer("OK"));
        // After three refused searches the report still shows its original single record.
        Assert.Equal(1, Shown(window));
    }

    [AvaloniaFact]
    public void Switch_refuses_a_file_without_a_Contacts_table()
    {
        string path = ContactsDb("kept.db", "Ann");
        var window = OpenWindow(path);
        string other = Temp("other.db");
        Exec(other, "CREATE TABLE Other (X TEXT);");

        window.Click("Switch Database File", other);

        // The error text comes from SQLite, and the current path stays on the old file.
        Assert.Contains("no such table", window.Answer("OK"));
        Assert.Equal(path, DatabaseState.CurrentDatabasePath);

        string next = ContactsDb("next.db", "Bob", "Cy");
        window.Click("Switch Database File", next);
        Assert.Equal(next, DatabaseState.CurrentDatabasePath);
        Assert.Equal(2, Shown(window));
    }

    [AvaloniaFact]
    public void Print_writes_five_encoded_records_a_page_and_reports_a_missing_browser()
    {
        string path = ContactsDb("print.db", "A1", "A2", "A3", "A4", "A5", "A6");
        // The ampersand and angle brackets test HTML encoding in the printout.
        Exec(path, "UPDATE Contacts SET Company = 'Smith & <Sons>' WHERE ContactID = 1;");
        var window = OpenWindow(path);
        string? oldPath = Environment.GetEnvironmentVariable("PATH");
        string? oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
        string folder = Path.GetDirectoryName(Temp("x"))!;
        try
        {
            // PATH points at an empty folder so no browser can be started. TMPDIR points at the
            // same folder, so the HTML file is written where the test can find it.
            Environment.SetEnvironmentVariable("PATH", folder);
            Environment.SetEnvironmentVariable("TMPDIR", folder);
            window.Click("Print");
            Assert.Contains("error occurred trying to start", window.Answer("OK"));
        }
        finally
        {
            // Restored even if an assertion fails, so later tests see the real environment.
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
        }

        string html = File.ReadAllText(Directory.GetFiles(folder, "ContactsPrint_*.html").Single());
        // Six records at five per page make two pages. Each count is the number of split pieces
        // minus one.
        Assert.Equal(2, html.Split("<div class=\"page\">").Length - 1);
        Assert.Equal(6, html.Split("<div class=\"record\">").Length - 1);
        Assert.Contains("Smith &amp; &lt;Sons&gt;", html);
    }
}
