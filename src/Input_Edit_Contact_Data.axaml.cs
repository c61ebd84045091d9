/*
 * Edits contact rows in a SQLite file through this window's controls, one row at a time. The
 * chosen file path sits in DatabaseState, and each operation opens and disposes its own
 * connection. Open and Save As set that path. Save, Delete, New, Prior and Next each start with
 * EnsureDatabaseOpenAsync, which offers to create or open a file when no path is set. Save inserts
 * or updates depending on whether the read-only ID box is empty. Navigation picks the neighbouring
 * ContactID and wraps to the other end, and LoadContact copies a reader row into the controls.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Input;
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CustomContactsMac.Views;

public partial class Input_Edit_Contact_Data : Window
{
    /// <summary>
    /// Kept in DatabaseState, so the chosen path outlives this window, any later instance of the
    /// window starts with the same database, and Browse/Print uses it too. Null or empty means no
    /// database is open, which EnsureDatabaseOpenAsync and LoadEdgeContactAsync both test before
    /// touching the file.
    /// </summary>
    private static string? currentDatabasePath
    {
        get => DatabaseState.CurrentDatabasePath;
        set => DatabaseState.CurrentDatabasePath = value;
    }

    /// <summary>
    /// The file the shown ContactID belongs to. Open here, or Switch Database File in Browse/Print,
    /// can change the shared path while an ID is shown, and EnsureDatabaseOpenAsync then drops it.
    /// </summary>
    private string? shownRecordPath;

    public Input_Edit_Contact_Data()
    {
        // Loads the XAML, which creates the named controls used below and connects each button's
        // Click attribute to its handler.
        InitializeComponent();
    }

    private async void OpenDatabaseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await OpenDatabaseAsync();
    }

    /// <summary>
    /// Kept apart from the click handler so EnsureDatabaseOpenAsync can await it when the user
    /// chooses to open an existing file.
    /// </summary>
    private async Task OpenDatabaseAsync()
    {
        // The filter offers *.db first and an all-files choice second. AllowMultiple is false, so
        // at most one item comes back and only files[0] is read.
        var files = await StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "Open Contact Database",
                AllowMultiple = false,

                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Contacts Database")
                    {
                        Patterns = new[] { "*.db" }
                    },

                    FilePickerFileTypes.All
                }
            });

        // An empty list means the picker was cancelled, and the current path is left as it was.
        if (files.Count == 0)
            return;

        // TryGetLocalPath gives null for storage items without a file system path, and SQLite
        // needs a real path, so those items are rejected.
        string? path = files[0].TryGetLocalPath();

        if (string.IsNullOrEmpty(path))
        {
            await ShowMessageAsync(
                "The selected database does not have an accessible local file path.");
            return;
        }

        try
        {
            // Opening the file and running CREATE TABLE IF NOT EXISTS checks that it is usable and
            // gives a new or empty file the Contacts table. The connection is disposed at once
            // because later operations open their own.
            using (var connection = OpenConnection(path))
            {
                CreateContactsTable(connection);
            }

            // Set only after the table step succeeds, so a failed open leaves the previously
            // chosen database active.
            currentDatabasePath = path;

            await ShowMessageAsync(
                "You selected:\n" + path);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(
                "Unable to open database:\n" + ex.Message);
        }
    }

    private async void SaveDatabaseAsButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await SaveDatabaseAsAsync();
    }

    private async Task SaveDatabaseAsAsync()
    {
        // Suggests the open file's own name, for example "Work.db" for a path ending in Work.db,
        // or a default name when nothing is open.
        string suggestedName =
            string.IsNullOrEmpty(currentDatabasePath)
            ? "My Contacts.db"
            : Path.GetFileName(currentDatabasePath);

        var file = await StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = "Save Contact Database As",
                SuggestedFileName = suggestedName,
                DefaultExtension = "db",

                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Contacts Database")
                    {
                        Patterns = new[] { "*.db" }
                    }
                }
            });

        if (file == null)
            return;

        string? targetPath = file.TryGetLocalPath();

        if (string.IsNullOrEmpty(targetPath))
        {
            await ShowMessageAsync(
                "Please choose a local database file.");
            return;
        }

        try
        {
            // With nothing open there is nothing to copy. Opening the target creates the file, and
            // the table step gives it an empty Contacts table.
            if (string.IsNullOrEmpty(currentDatabasePath))
            {
                using var newConnection = OpenConnection(targetPath);
                CreateContactsTable(newConnection);
            }
            else
            {
                // Full paths are compared so that relative and absolute forms of one file match,
                // and case is ignored only on Windows. When both paths name the same file, no copy
                // is made and only the path and message steps run.
                bool sameFile =
                    string.Equals(
                        Path.GetFullPath(currentDatabasePath),
                        Path.GetFullPath(targetPath),
                        OperatingSystem.IsWindows()
                            ? StringComparison.OrdinalIgnoreCase
                            : StringComparison.Ordinal);

                if (!sameFile)
                {
                    using var oldConnection = OpenConnection(currentDatabasePath);
                    using var newConnection = OpenConnection(targetPath);

                    // BackupDatabase copies the whole source database, schema and rows, into the
                    // target connection's database and replaces what the target held.
                    oldConnection.BackupDatabase(newConnection);
                }
            }

            // The copy holds the shown record under the same ID.
            if (shownRecordPath == currentDatabasePath)
                shownRecordPath = targetPath;

            // Later operations now use the target file, and the previous file keeps its contents.
            currentDatabasePath = targetPath;

            await ShowMessageAsync(
                "Database saved successfully:\n" + targetPath);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(
                "Unable to save database:\n" + ex.Message);
        }
    }

    /// <summary>
    /// The builder quotes the path, so characters such as ';' or '=' in a file name cannot break
    /// the connection string. The connection comes back already open, and the caller must dispose
    /// it.
    /// </summary>
    private static SqliteConnection OpenConnection(
        string? path)
    {
        var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = path
            }.ToString());

        connection.Open();
        return connection;
    }

    private static void CreateContactsTable(
        SqliteConnection connection)
    {
        using var command = connection.CreateCommand();

        // AUTOINCREMENT makes new ContactIDs larger than any ever used, so ordering by ContactID
        // follows insertion order and Prior/Next walk rows in the order they were added. FollowUp
        // holds 0 or 1. The date columns hold yyyy-MM-dd text or an empty string from FormatDate.
        command.CommandText =
        @"CREATE TABLE IF NOT EXISTS Contacts (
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
                );";

        command.ExecuteNonQuery();
    }

/// <summary>
/// Returns true when a path is set, after dropping an ID shown from another file. Otherwise it
/// asks the user to create a file (Yes, through Save As), open one (No) or do nothing (Cancel).
/// </summary>
private async Task<bool> EnsureDatabaseOpenAsync()
{
    if (!string.IsNullOrEmpty(currentDatabasePath))
    {
        // An ID shown from another file would make Save overwrite, or Delete remove, the row with
        // that ID in this one, so it is dropped and the form counts as a new record.
        if (shownRecordPath != currentDatabasePath)
            ContactIDTextBox.Clear();

        return true;
    }

    string choice = await ShowChoiceAsync(
        "No Database Open",
        "No database is currently open.\n\n" +
        "Would you like to create a new database?\n\n" +
        "Choose Yes to create a new database.\n" +
        "Choose No to open an existing database.",
        new[] { "Yes", "No", "Cancel" });

    if (choice == "Yes")
        await SaveDatabaseAsAsync();

    else if (choice == "No")
        await OpenDatabaseAsync();

    // The answer is whether a path exists now, not which button was pressed. Cancel, a closed
    // dialog (""), a cancelled picker or a failed open all return false, and the caller stops.
    return !string.IsNullOrEmpty(currentDatabasePath);
}
    
    private async void SaveRecordButton_Click(
        object sender,
        RoutedEventArgs e)
    {
    if (!await EnsureDatabaseOpenAsync())
        return;

        // Runs before any connection is opened, so an invalid email writes nothing. A blank email
        // passes because IsValidEmail accepts it.
        if (!IsValidEmail(EmailTextBox.Text))
        {
            await ShowMessageAsync(
                "The email address does not appear to be valid.");
                // Puts the caret back in the email box so the user can correct it and save again.
                EmailTextBox.Focus();
            return;
        }

        try
        {
            using var connection =
                OpenConnection(currentDatabasePath);

            using var command =
                connection.CreateCommand();

            // The read-only ID box is the only sign that the form holds a saved row. It is empty
            // after New, Delete, a change of file or an empty table, and filled after a load or an
            // insert.
            bool isNewRecord =
                string.IsNullOrWhiteSpace(
                    ContactIDTextBox.Text);

            if (isNewRecord)
            {
                // Both statements run in one command on one connection. The INSERT returns no
                // rows, so ExecuteScalar gets the value from the SELECT, which is the ID SQLite
                // just assigned.
                command.CommandText =
                @"INSERT INTO Contacts
                        (Name, Role, Company, AddressLine1,
                         AddressLine2, CityStateZip, Email,
                         Phone, Website, WhereMet, HowWellKnown,
                         WhatTheyDo, LastContact, FollowUp,
                         FollowUpDate, AboutWhat)
                        VALUES
                        ($Name, $Role, $Company, $AddressLine1,
                         $AddressLine2, $CityStateZip, $Email,
                         $Phone, $Website, $WhereMet, $HowWellKnown,
                         $WhatTheyDo, $LastContact, $FollowUp,
                         $FollowUpDate, $AboutWhat);
                        SELECT last_insert_rowid();";
            }
            else
            {
                // Rewrites every column of the row whose ID is shown, with values taken from the
                // current controls.
                command.CommandText =
                @"UPDATE Contacts SET
                            Name=$Name,
                            Role=$Role,
                            Company=$Company,
                            AddressLine1=$AddressLine1,
                            AddressLine2=$AddressLine2,
                            CityStateZip=$CityStateZip,
                            Email=$Email,
                            Phone=$Phone,
                            Website=$Website,
                            WhereMet=$WhereMet,
                            HowWellKnown=$HowWellKnown,
                            WhatTheyDo=$WhatTheyDo,
                            LastContact=$LastContact,
                            FollowUp=$FollowUp,
                            FollowUpDate=$FollowUpDate,
                            AboutWhat=$AboutWhat
                          WHERE ContactID=$ContactID;";

                // The ID box is non-blank on this branch. Non-numeric text makes int.Parse throw,
                // and the catch below reports it.
                command.Parameters.AddWithValue(
                    "$ContactID",
                    int.Parse(ContactIDTextBox.Text!));
            }

            // A null Text is stored as an empty string, so saved text columns hold "" rather than
            // NULL.
            command.Parameters.AddWithValue(
                "$Name",
                NameTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$Role",
                RoleTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$Company",
                CompanyTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$AddressLine1",
                AddressLine1TextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$AddressLine2",
                AddressLine2TextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$CityStateZip",
                CityStateZipTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$Email",
                EmailTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$Phone",
                PhoneTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$Website",
                WebsiteTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$WhereMet",
                WhereMetTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$HowWellKnown",
                HowWellKnownTextBox.Text ?? "");

            command.Parameters.AddWithValue(
                "$WhatTheyDo",
                WhatTheyDoTextBox.Text ?? "");

            // A chosen date is stored as yyyy-MM-dd text and no date as "". ParseDate turns both
            // back into picker values.
            command.Parameters.AddWithValue(
                "$LastContact",
                FormatDate(LastContactDatePicker.SelectedDate));

            // IsChecked is a nullable bool, so only a checked box saves 1. Unchecked and
            // indeterminate both save 0.
            command.Parameters.AddWithValue(
                "$FollowUp",
                FollowUpCheckBox.IsChecked == true ? 1 : 0);

            command.Parameters.AddWithValue(
                "$FollowUpDate",
                FormatDate(FollowUpDatePicker.SelectedDate));

            command.Parameters.AddWithValue(
                "$AboutWhat",
                AboutWhatTextBox.Text ?? "");

            if (isNewRecord)
            {
                // Showing the new ID turns the next Save on this same form into an UPDATE of this
                // row instead of a second INSERT.
                long newId =
                    Convert.ToInt64(
                        command.ExecuteScalar());

                ContactIDTextBox.Text =
                    newId.ToString();

                shownRecordPath = currentDatabasePath;
            }
            else
            {
                command.ExecuteNonQuery();
            }

            await ShowMessageAsync(
                "Record saved successfully.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(
                "Unable to save record:\n" +
                ex.Message);
        }
    }

    private async void DeleteRecordButton_Click(
        object sender,
        RoutedEventArgs e)
    {
    if (!await EnsureDatabaseOpenAsync())
        return;

        // Only a numeric ID marks a saved record. A blank ID, as on a fresh New form, gets the
        // message and no database change.
        if (!int.TryParse(
                ContactIDTextBox.Text,
                out int contactId))
        {
            await ShowMessageAsync(
                "There is no saved record to delete.");
            return;
        }

        // Used only to name the contact in the confirmation text. A blank or whitespace name gets
        // the generic wording.
        string contactName =
            NameTextBox.Text?.Trim() ?? "";

        string confirmMessage =
            string.IsNullOrWhiteSpace(contactName)
            ? "Are you sure you want to permanently delete the current record?"
            : "Are you sure you want to permanently delete the record for:\n\n"
              + contactName + "?";

        string result = await ShowChoiceAsync(
            "Confirm Delete",
            confirmMessage,
            new[] { "Yes", "No" });

        // Any answer other than Yes cancels, including closing the dialog, which gives "".
        if (result != "Yes")
            return;

        try
        {
            using (var connection =
                OpenConnection(currentDatabasePath))
            using (var command =
                connection.CreateCommand())
            {
                command.CommandText =
                    "DELETE FROM Contacts WHERE ContactID=$ID";

                command.Parameters.AddWithValue(
                    "$ID",
                    contactId);

                command.ExecuteNonQuery();
            }

            // Clearing also empties the ID box, so the deleted ID is not left on screen. The load
            // that follows then shows the lowest remaining ID, or reports an empty table.
            ClearContactFields();

            await ShowMessageAsync(
                "Record deleted successfully.");

            // Try to load the first remaining record.
            await LoadFirstContactAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(
                "Unable to delete record:\n" +
                ex.Message);
        }
    }

    private async void NewRecordButton_Click(
        object sender,
        RoutedEventArgs e)
    {
    if (!await EnsureDatabaseOpenAsync())
        return;
        
        // Emptying the ID box is what makes the next Save insert a new row instead of updating the
        // one that was shown.
        ClearContactFields();

        NameTextBox.Focus();
    }

    /// <summary>
    /// Resets every control that LoadContact fills, ID box included. Both dates go to no selection
    /// and the follow-up box to unchecked.
    /// </summary>
    private void ClearContactFields()
    {
        NameTextBox.Clear();
        RoleTextBox.Clear();
        CompanyTextBox.Clear();
        AddressLine1TextBox.Clear();
        AddressLine2TextBox.Clear();
        CityStateZipTextBox.Clear();
        EmailTextBox.Clear();
        PhoneTextBox.Clear();
        WebsiteTextBox.Clear();
        WhereMetTextBox.Clear();
        HowWellKnownTextBox.Clear();
        ContactIDTextBox.Clear();
        WhatTheyDoTextBox.Clear();
        LastContactDatePicker.SelectedDate = null;
        FollowUpCheckBox.IsChecked = false;
        FollowUpDatePicker.SelectedDate = null;
        AboutWhatTextBox.Clear();
    }

    private async void PriorRecordButton_Click(
    object sender,
    RoutedEventArgs e)
    {
        if (!await EnsureDatabaseOpenAsync())
            return;

        try
        {
            bool found;

            using (var connection =
                OpenConnection(currentDatabasePath))
            using (var command =
                connection.CreateCommand())
            {
                // With no numeric ID, as on a new form, Prior jumps to the highest ID. Otherwise
                // it takes the largest ID below the current one. With IDs 2, 5 and 9 and 5 showing
                // it loads 2, and from 2 it finds nothing and wraps to 9.
                if (!int.TryParse(
                        ContactIDTextBox.Text,
                        out int currentId))
                {
                    command.CommandText =
                        "SELECT * FROM Contacts " +
                        "ORDER BY ContactID DESC LIMIT 1";
                }
                else
                {
                    command.CommandText =
                        "SELECT * FROM Contacts " +
                        "WHERE ContactID < $ID " +
                        "ORDER BY ContactID DESC LIMIT 1";

                    command.Parameters.AddWithValue(
                        "$ID",
                        currentId);
                }

                using var reader =
                    command.ExecuteReader();

                // LoadContact copies the row while the reader and connection are still open. The
                // wrap-around load runs after both are disposed and opens its own connection.
                found = reader.Read();

                if (found)
                    LoadContact(reader);
            }

            if (!found)
                await LoadLastContactAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(
                "Unable to navigate records:\n" +
                ex.Message);
        }
    }

    private async void NextRecordButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (!await EnsureDatabaseOpenAsync())
            return;

        try
        {
            bool found;

            using (var connection =
                OpenConnection(currentDatabasePath))
            using (var command =
                connection.CreateCommand())
            {
                // Mirrors Prior with the smallest ID above the current one. With IDs 2, 5 and 9
                // and 9 showing, nothing is found and it wraps to 2. An empty table ends in the
                // no-records message.
                if (!int.TryParse(
                        ContactIDTextBox.Text,
                        out int currentId))
                {
                    command.CommandText =
                        "SELECT * FROM Contacts " +
                        "ORDER BY ContactID ASC LIMIT 1";
                }
                else
                {
                    command.CommandText =
                        "SELECT * FROM Contacts " +
                        "WHERE ContactID > $ID " +
                        "ORDER BY ContactID ASC LIMIT 1";

                    command.Parameters.AddWithValue(
                        "$ID",
                        currentId);
                }

                using var reader =
                    command.ExecuteReader();

                found = reader.Read();

                if (found)
                    LoadContact(reader);
            }

            if (!found)
                await LoadFirstContactAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync(
                "Unable to navigate records:\n" +
                ex.Message);
        }
    }

    private void LoadContact(
        SqliteDataReader reader)
    {
        // A NULL column comes back as DBNull, whose ToString is an empty string. The ?. and ??
        // guard only a null reference, so every control gets text, never null.
        static string Get(string column, SqliteDataReader reader)
            => reader[column]?.ToString() ?? "";

        // Columns are read by name, so the column order of SELECT * does not matter. Each name
        // must still exist in the Contacts table, or the reader throws.
        ContactIDTextBox.Text =
            Get("ContactID", reader);

        shownRecordPath = currentDatabasePath;

        NameTextBox.Text =
            Get("Name", reader);

        RoleTextBox.Text =
            Get("Role", reader);

        CompanyTextBox.Text =
            Get("Company", reader);

        AddressLine1TextBox.Text =
            Get("AddressLine1", reader);

        AddressLine2TextBox.Text =
            Get("AddressLine2", reader);

        CityStateZipTextBox.Text =
            Get("CityStateZip", reader);

        EmailTextBox.Text =
            Get("Email", reader);

        PhoneTextBox.Text =
            Get("Phone", reader);

        WebsiteTextBox.Text =
            Get("Website", reader);

        WhereMetTextBox.Text =
            Get("WhereMet", reader);

        HowWellKnownTextBox.Text =
            Get("HowWellKnown", reader);

        WhatTheyDoTextBox.Text =
            Get("WhatTheyDo", reader);

        LastContactDatePicker.SelectedDate =
            ParseDate(Get("LastContact", reader));

        // The stored integer is compared as text. "1" checks the box, and 0, NULL or any other
        // value leaves it unchecked.
        FollowUpCheckBox.IsChecked =
            Get("FollowUp", reader) == "1";

        FollowUpDatePicker.SelectedDate =
            ParseDate(Get("FollowUpDate", reader));

        AboutWhatTextBox.Text =
            Get("AboutWhat", reader);
    }

    private async Task LoadFirstContactAsync()
    {
        await LoadEdgeContactAsync(last: false);
    }

    private async Task LoadLastContactAsync()
    {
        await LoadEdgeContactAsync(last: true);
    }

    /// <summary>
    /// last selects the highest ContactID and otherwise the lowest. With no path it does nothing.
    /// On an empty table it clears the form and says so. Exceptions are not caught here, so they
    /// reach the caller's catch.
    /// </summary>
    private async Task LoadEdgeContactAsync(bool last)
    {
        if (string.IsNullOrEmpty(currentDatabasePath))
            return;

        using var connection =
            OpenConnection(currentDatabasePath);

        using var command =
            connection.CreateCommand();

        command.CommandText =
            last
            ? "SELECT * FROM Contacts " +
              "ORDER BY ContactID DESC LIMIT 1"
            : "SELECT * FROM Contacts " +
              "ORDER BY ContactID ASC LIMIT 1";

        using var reader =
            command.ExecuteReader();

        if (reader.Read())
        {
            LoadContact(reader);
            return;
        }

        ClearContactFields();

        await ShowMessageAsync(
            "There are no records in this database.");
    }
    
    private static bool IsValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return true;

        int atIndex = email.IndexOf('@');

        if (atIndex <= 0 || atIndex != email.LastIndexOf('@'))
            return false;

        int dotIndex = email.LastIndexOf('.');

        return dotIndex >= atIndex + 2 &&
               dotIndex < email.Length - 1;
    }
    
    /// <summary>
    /// A fixed pattern with the invariant culture keeps stored text the same under any user locale.
    /// Only the date part is kept, and the time and offset are dropped. No date gives "".
    /// </summary>
    private static string FormatDate(DateTimeOffset? date)
    {
        if (!date.HasValue)
            return "";

        return date.Value.ToString(
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reverses FormatDate, giving midnight with a zero offset for the stored day. An empty or
    /// unparsable value gives null, which clears the picker.
    /// </summary>
    private static DateTimeOffset? ParseDate(string value)
    {
        if (DateTime.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var date))
        {
            return new DateTimeOffset(
                date.Year,
                date.Month,
                date.Day,
                0,
                0,
                0,
                TimeSpan.Zero);
        }

        return null;
    }

    /// <summary>
    /// Shows a single OK button and discards the returned label.
    /// </summary>
    private async Task ShowMessageAsync(
        string message)
    {
        await ShowChoiceAsync(
            "Custom Contacts Database",
            message,
            "OK");
    }

    /// <summary>
    /// Builds a light-themed modal dialog with one button per choice, and each button closes the
    /// dialog with its own label. ShowDialog makes this window the owner and waits until the dialog
    /// closes.
    /// </summary>
    private async Task<string> ShowChoiceAsync(
        string title,
        string message,
        params string[] choices)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            MinHeight = 180,
            MaxHeight = 500,
            CanResize = false,
            WindowStartupLocation =
                WindowStartupLocation.CenterOwner,
            RequestedThemeVariant =
                ThemeVariant.Light,
            Background =
                Avalonia.Media.Brushes.White
        };

        var buttons = new StackPanel
        {
            Orientation =
                Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment =
                Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 12
        };

        foreach (var choice in choices)
        {
            var button = new Button
            {
                Content = choice,
                Width = 100,
                Height = 38,
                HorizontalContentAlignment =
                    Avalonia.Layout.HorizontalAlignment.Center
            };

            // foreach gives each pass its own choice variable, so each lambda closes the dialog
            // with its own button's label.
            button.Click += (_, _) =>
                dialog.Close(choice);

            buttons.Children.Add(button);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(22),
            Spacing = 24,

            Children =
            {
                new TextBlock
                {
                    Text = message,
                    Foreground =
                        Avalonia.Media.Brushes.Black,
                    TextWrapping =
                        Avalonia.Media.TextWrapping.Wrap
                },

                buttons
            }
        };

        // Closing through the window frame gives null. It becomes "", so callers comparing against
        // "Yes" or "No" treat it as neither.
        return await dialog.ShowDialog<string>(this)
            ?? "";
    }

    private void HomeButton_Click(
        object? sender,
        RoutedEventArgs e)
    {
        // Closes only this window. The static database path stays set for the next time the window
        // opens.
        Close();
    }
}
