/*
 * Starts the program's own App headless, answers every file picker from a queue of paths (null
 * cancels), and clicks buttons and dialog choices by their captions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using CustomContactsMac.Tests;

[assembly: AvaloniaTestApplication(typeof(Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomContactsMac.Tests;

public static class Harness
{
    public static readonly Queue<string?> Picks = new();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public const string ContactsTable =
        "CREATE TABLE Contacts (ContactID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Role TEXT, " +
        "Company TEXT, AddressLine1 TEXT, AddressLine2 TEXT, CityStateZip TEXT, Email TEXT, Phone TEXT, " +
        "Website TEXT, WhereMet TEXT, HowWellKnown TEXT, WhatTheyDo TEXT, LastContact TEXT, " +
        "FollowUp INTEGER, FollowUpDate TEXT, AboutWhat TEXT);";

    /// <summary>A new contacts database named name with one contact per given name.</summary>
    public static string ContactsDb(string name, params string[] names)
    {
        string path = Temp(name);
        Exec(path, ContactsTable + string.Concat(names.Select(n =>
            $"INSERT INTO Contacts (Name, WhatTheyDo, FollowUp) VALUES ('{n}', '{n} works', 0);")));
        return path;
    }

    public static void Exec(string path, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>Each row of the query as its values joined by '|'.</summary>
    public static List<string> Rows(string path, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i))));
        return rows;
    }

    /// <summary>
    /// A file named name holding the rows in the format its extension names: .csv or .tsv with
    /// every value quoted, .xls or .xlsx through NPOI, or .ods as a zip with content.xml.
    /// </summary>
    public static string Sheet(string name, params string[][] rows)
    {
        string path = Temp(name);
        string extension = Path.GetExtension(name);
        if (extension is ".csv" or ".tsv")
        {
            string delimiter = extension == ".csv" ? "," : "\t";
            File.WriteAllLines(path, rows.Select(row => string.Join(delimiter, row.Select(v => $"\"{v}\""))));
        }
        else if (extension == ".ods")
        {
            XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
            XNamespace table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
            XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
            var content = new XElement(office + "document-content",
                new XElement(office + "body", new XElement(office + "spreadsheet", new XElement(table + "table",
                    rows.Select(row => new XElement(table + "table-row", row.Select(v =>
                        new XElement(table + "table-cell", new XElement(text + "p", v)))))))));
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var entry = zip.CreateEntry("content.xml").Open();
            content.Save(entry);
        }
        else
        {
            IWorkbook book = extension == ".xls" ? new HSSFWorkbook() : new XSSFWorkbook();
            var sheet = book.CreateSheet("Contacts");
            for (int r = 0; r < rows.Length; r++)
            {
                var row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != "")
                        row.CreateCell(c).SetCellValue(rows[r][c]);
            }
            using var file = File.Create(path);
            book.Write(file);
        }
        return path;
    }

    public static string Temp(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), "contacts-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    /// <summary>Shows the main menu and opens one of its windows by the button's caption.</summary>
    public static T Open<T>(string caption) where T : Window
    {
        var main = new Views.MainWindow();
        main.Show();
        main.Click(caption);
        var window = main.OwnedWindows.OfType<T>().Single();
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, Fake.Create<IStorageProvider>());
        return window;
    }

    /// <summary>
    /// Opens a main menu window, clicks its Home button and checks that the main menu is shown and
    /// the window closed.
    /// </summary>
    public static void AssertHomeShowsTheMainMenu<T>(string caption) where T : Window
    {
        var window = Open<T>(caption);
        var home = window.Owner!;
        window.Click("Home");

        Assert.False(window.IsVisible);
        Assert.True(home.IsVisible);
    }

    /// <summary>The first button with this caption or this name.</summary>
    public static Button Button(this Window window, string caption) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == caption || b.Name == caption);

    public static T Find<T>(this Window window, string name) where T : Control =>
        window.FindControl<T>(name)!;

    public static void Click(this Window window, string caption, params string?[] picks)
    {
        foreach (var pick in picks)
            Picks.Enqueue(pick);
        window.Button(caption).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The open dialog of this window, or null.</summary>
    public static Window? Dialog(this Window window) =>
        window.OwnedWindows.LastOrDefault(w => w.IsVisible && w.GetType() == typeof(Window));

    /// <summary>
    /// Waits for this window's dialog, reads its text, answers it with a caption and gives the
    /// text.
    /// </summary>
    public static string Answer(this Window window, string caption, params string?[] picks)
    {
        var dialog = window.Dialog();
        for (int wait = 0; dialog == null && wait < 100; wait++)
        {
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
            dialog = window.Dialog();
        }
        if (dialog == null)
            throw new InvalidOperationException("No dialog is open.");
        string text = string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>()
            .Select(t => t.Text));
        dialog.Click(caption, picks);
        return text;
    }

    /// <summary>
    /// Avalonia's storage interfaces can't be implemented in code, so a runtime proxy stands for
    /// the provider and for each picked file.
    /// </summary>
    public class Fake : DispatchProxy
    {
        private string? _path;

        public static T Create<T>(string? path = null)
        {
            object proxy = Create<T, Fake>()!;
            ((Fake)proxy)._path = path;
            return (T)proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(
                Picks.Dequeue() is { } path ? new[] { Create<IStorageFile>(path) } : Array.Empty<IStorageFile>()),
            "SaveFilePickerAsync" => Task.FromResult(
                Picks.Dequeue() is { } path ? Create<IStorageFile>(path) : null),
            "get_Path" => new Uri(_path!),
            "get_Name" => Path.GetFileName(_path),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name)
        };
    }
}
