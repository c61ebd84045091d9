/*
 * Drives the typed Input / Edit window, with no database open at the start of each test. The
 * window shares DatabaseState.CurrentDatabasePath with Browse / Print, so switching files in
 * either changes the other. The tests cover saving with no database through Save As, cancelling
 * that prompt, opening a plain SQLite file, copying a database with Save As, and keeping a shown
 * record from being written into or deleted from the wrong file. They also walk records with
 * wrap-around, insert, update and delete them, and refuse a bad email.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CustomContactsMac.Views;
using static CustomContactsMac.Tests.Harness;

namespace CustomContactsMac.Tests;

public class InputEditTests
{
    private static Input_Edit_Contact_Data OpenWindow()
    {
        // The path is static and left over from earlier tests, so it is cleared to force the
        // no-database prompt.
        DatabaseState.CurrentDatabasePath = null;
        return Open<Input_Edit_Contact_Data>("(Typed) Input / Edit Database");
    }

    [AvaloniaFact]
    public void With_no_database_Save_offers_Save_As_then_saves_there()
    {
        var window = OpenWindow();
        string path = Temp("new.db");
        window.Find<TextBox>("NameTextBox").Text = "Ann";

        window.Click("Save Record");
        // Yes leads to a save picker, answered with the queued path.
        Assert.Contains("No database is currently open", window.Answer("Yes", path));
        // Two messages follow: one naming the new database, then the save confirmation.
        Assert.Contains(path, window.Answer("OK"));
        Assert.Contains("Record saved", window.Answer("OK"));

        Assert.Equal(path, DatabaseState.CurrentDatabasePath);
        // The new row's AUTOINCREMENT ID is written back into the form.
        Assert.Equal("1", window.Find<TextBox>("ContactIDTextBox").Text);
        Assert.Equal(new[] { "1|Ann" }, Rows(path, "SELECT ContactID, Name FROM Contacts"));
    }

    [AvaloniaFact]
    public void Cancel_on_the_no_database_prompt_writes_nothing()
    {
        var window = OpenWindow();

        window.Click("New Record");
        window.Answer("Cancel");

        // Cancel closes the prompt without opening a picker or another dialog.
        Assert.Null(window.Dialog());
        Assert.Null(DatabaseState.CurrentDatabasePath);
    }

    [AvaloniaFact]
    public void Open_adds_the_Contacts_table_and_Save_As_copies_the_database()
    {
        var window = OpenWindow();
        string plain = Temp("plain.db");
        Exec(plain, "CREATE TABLE Other (X TEXT);");

        // The file has no Contacts table. The later save still succeeds, so opening adds one.
        window.Click("Open Database", plain);
        Assert.Contains(plain, window.Answer("OK"));
        window.Find<TextBox>("NameTextBox").Text = "Bea";
        window.Click("Save Record");
        window.Answer("OK");

        string copy = Temp("copy.db");
        window.Click("Save Database As…", copy);
        window.Answer("OK");

        Assert.Equal(copy, DatabaseState.CurrentDatabasePath);
        Assert.Equal(new[] { "Bea" }, Rows(copy, "SELECT Name FROM Contacts"));
        // The original still has Bea, so Save As copies the file rather than moving it.
        Assert.Equal(new[] { "Bea" }, Rows(plain, "SELECT Name FROM Contacts"));
    }

    [AvaloniaFact]
    public void A_record_shown_from_another_file_is_not_saved_over_or_deleted_there()
    {
        var window = OpenWindow();
        string first = ContactsDb("first.db", "Ann", "Amy");
        string second = ContactsDb("second.db", "Zed");
        window.Click("Open Database", first);
        window.Answer("OK");
        window.Click("Next Record  ▶");

        window.Click("Open Database", second);
        window.Answer("OK");
        window.Click("Save Record");
        window.Answer("OK");
        // Ann's record, shown from the first file, is added to the second as a new row after Zed
        // rather than written over Zed.
        Assert.Equal(new[] { "Zed", "Ann" }, Rows(second, "SELECT Name FROM Contacts ORDER BY ContactID"));

        // Switching in Browse / Print changes the shared path back to the first file while this
        // form still shows the record saved in the second.
        Open<Output_Contact_Data>("Browse / Print Database").Click("Switch Database File", first);
        window.Click("Delete Record");
        // Delete refuses because the shown record is not a saved record of the current file, and
        // the first file keeps both rows.
        Assert.Contains("no saved record", window.Answer("OK"));
        Assert.Equal(new[] { "Ann", "Amy" }, Rows(first, "SELECT Name FROM Contacts ORDER BY ContactID"));
    }

    [AvaloniaFact]
    public void Records_are_inserted_updated_walked_with_wrap_and_deleted()
    {
        var window = OpenWindow();
        string path = ContactsDb("records.db", "Ann", "Bob");
        window.Click("Open Database", path);
        window.Answer("OK");
        var id = window.Find<TextBox>("ContactIDTextBox");
        var name = window.Find<TextBox>("NameTextBox");

        window.Click("New Record");
        name.Text = "Cy";
        window.Find<CompactDatePicker>("LastContactDatePicker").SelectedDate = new DateTimeOffset(2026, 3, 4, 0, 0, 0, TimeSpan.Zero);
        window.Find<CompactDatePicker>("FollowUpDatePicker").SelectedDate = new DateTimeOffset(2027, 1, 2, 0, 0, 0, TimeSpan.Zero);
        window.Find<CheckBox>("FollowUpCheckBox").IsChecked = true;
        window.Click("Save Record");
        window.Answer("OK");
        // Cy gets ID 3 after Ann and Bob.
        Assert.Equal("3", id.Text);
        // Dates are stored as yyyy-MM-dd text and the checkbox as 1.
        Assert.Equal(new[] { "2026-03-04|1|2027-01-02" }, Rows(path, "SELECT LastContact, FollowUp, FollowUpDate FROM Contacts WHERE ContactID = 3"));

        name.Text = "Cyd";
        window.Click("Save Record");
        window.Answer("OK");
        // Saving again with an ID in the form updates row 3 instead of inserting a fourth.
        Assert.Equal(new[] { "Ann", "Bob", "Cyd" }, Rows(path, "SELECT Name FROM Contacts ORDER BY ContactID"));

        window.Click("Next Record  ▶");
        // Next from the last record wraps to the first.
        Assert.Equal("Ann", name.Text);
        window.Click("◀  Prior Record");
        // Prior from the first record wraps to the last, and the date and checkbox are reloaded
        // with it.
        Assert.Equal("Cyd", name.Text);
        Assert.Equal(new DateTimeOffset(2026, 3, 4, 0, 0, 0, TimeSpan.Zero), window.Find<CompactDatePicker>("LastContactDatePicker").SelectedDate);
        Assert.True(window.Find<CheckBox>("FollowUpCheckBox").IsChecked);

        window.Click("◀  Prior Record");
        window.Click("Delete Record");
        // No on the confirmation deletes nothing. The next Yes deletes Bob, whose name the
        // confirmation shows.
        window.Answer("No");
        window.Click("Delete Record");
        Assert.Contains("Bob", window.Answer("Yes"));
        window.Answer("OK");
        Assert.Equal(new[] { "Ann", "Cyd" }, Rows(path, "SELECT Name FROM Contacts ORDER BY ContactID"));
        // After the delete the form shows Ann.
        Assert.Equal("Ann", name.Text);

        window.Click("New Record");
        // New Record clears the ID and the name.
        Assert.True(string.IsNullOrEmpty(id.Text + name.Text));
    }

    [AvaloniaFact]
    public void An_invalid_email_is_refused_and_nothing_is_written()
    {
        var window = OpenWindow();
        string path = ContactsDb("email.db");
        window.Click("Open Database", path);
        window.Answer("OK");

        window.Find<TextBox>("NameTextBox").Text = "Dee";
        // "a@b" has no dot after the @, and it is refused.
        window.Find<TextBox>("EmailTextBox").Text = "a@b";
        window.Click("Save Record");

        Assert.Contains("not appear to be valid", window.Answer("OK"));
        // The refusal comes before any row is written.
        Assert.Empty(Rows(path, "SELECT * FROM Contacts"));
    }
}
