/*
 * Drives the real Form1 end to end against the local PostgreSQL database. Each test signs in
 * through the login dialog, works the main window's controls, and has every modal dialog answered
 * by Answering. It then checks both what the window shows and what direct Sql queries read back.
 * Every row and table a test creates carries the instance's random tag, so Dispose can remove
 * them. Reply records each message box text in said, and tests compare those texts in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Npgsql;
using Xunit;

namespace ConstructionApp.Tests
{
    /// <summary>
    /// The jobs the README lists, through the real Form1, signed in as builder to the local dbwork
    /// (db/start.sh), with the modal dialogs answered as a user would.
    /// </summary>
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// "t" plus the first 8 lowercase hex digits of a GUID, such as "t3f9a0c1b". It starts with
        /// a letter, so it also serves unquoted as the pair table's name. As a prefix, it marks
        /// names and descriptions for cleanup.
        /// </summary>
        private readonly string tag = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Texts of the message boxes Reply answered, in the order they appeared.
        /// </summary>
        private readonly List<string> said = new List<string>();

        public JobsTests()
        {
            // Points any connection that takes its host from PGHOST at the loopback server before
            // a test builds Form1.
            Environment.SetEnvironmentVariable("PGHOST", "127.0.0.1");
        }

        public void Dispose()
        {
            // The open forms are copied to an array first, because disposing a form changes
            // Application.OpenForms while it is being enumerated.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                form.Dispose();
            // Works go before objects, since a works row that references an object blocks its
            // deletion, as the delete test shows.
            Sql("DELETE FROM app_data.works WHERE description LIKE $1", tag + "%");
            Sql("DELETE FROM app_data.objects WHERE name LIKE $1", tag + "%");
            // IF EXISTS because only the edit and delete tests create this table.
            Sql($"DROP TABLE IF EXISTS app_data.{tag}");
        }

        [Fact]
        public void SignIn_WrongPasswordKeepsDialog_ThenOpensMainWindow()
        {
            Form1 main = null;
            // Four dialogs in order: the login with a wrong password, the error box, then the
            // login again with the right one.
            Answering(() => main = new Form1(), Login("wrong"), Reply(DialogResult.OK), Login("secret"));
            Assert.StartsWith("Ошибка входа: ", said.Single());
            Assert.Equal("Управление БД", main.Text);
        }

        [Fact]
        public void TableList_ListsSchemaTablesInOrder_AndShowsTheFirst()
        {
            Form1 main = SignIn();
            ComboBox tables = Get<ComboBox>(main);
            // Only the two schema tables are listed here, since this test creates no pair table.
            Assert.Equal(new object[] { "objects", "works" }, tables.Items.Cast<object>().ToArray());
            Assert.Equal(0, tables.SelectedIndex);
            Assert.Equal("id_object", Get<DataGridView>(main).Columns[0].Name);
        }

        [Fact]
        public void Refresh_ShowsRowsAddedElsewhere()
        {
            Form1 main = SignIn();
            AddObject(tag + "a", "addr");
            Click(main, "Обновить");
            // Counted after the insert, so the grid must include the row added behind the window's
            // back.
            long count = (long)Sql("SELECT count(*) FROM app_data.objects");
            Assert.Equal(count, Get<DataGridView>(main).Rows.Count);
            Assert.Equal("Записей: " + count, Get<Label>(main).Text);
        }

        [Fact]
        public void Search_FiltersTextColumns_AndEmptyShowsAll()
        {
            Form1 main = SignIn();
            AddObject(tag + "a", "ул. Садовая");
            AddObject(tag + "b", "ул. Лесная");
            TextBox search = Get<TextBox>(main);
            // The tag is lowercase, so an upper-case search for the "b" row checks that the filter
            // ignores case.
            search.Text = tag.ToUpper() + "B";
            Assert.Equal(tag + "b", Get<DataGridView>(main).Rows.Cast<DataGridViewRow>().Single().Cells["name"].Value);
            Assert.Equal("Найдено: 1", Get<Label>(main).Text);
            search.Text = "";
            // Clearing the search brings back the unfiltered label.
            Assert.StartsWith("Записей: ", Get<Label>(main).Text);
        }

        [Fact]
        public void Add_InsertsFilledFields_ConvertedByTheServer()
        {
            Form1 main = SignIn();
            int id = AddObject(tag + "a", null);
            Get<ComboBox>(main).SelectedItem = "works";
            Answering(() => Click(main, "Добавить"), f =>
            {
                Assert.Equal("Добавление в works", f.Text);
                // Only these four boxes are offered, so the key id_work gets no box.
                Assert.Equal(new[] { "object_id", "description", "cost", "start_date" }, All(f).OfType<TextBox>().Select(t => t.Name).ToArray());
                Field(f, "object_id").Text = id.ToString();
                Field(f, "description").Text = tag;
                Field(f, "cost").Text = "12.5";
                Field(f, "start_date").Text = "2026-05-01";
                Click(f, "Сохранить");
            }, Reply(DialogResult.OK));
            Assert.Equal("Сохранено!", said.Single());
            // count(*) is bigint, hence the long 1L.
            Assert.Equal(1L, Sql("SELECT count(*) FROM app_data.works WHERE object_id = $1 AND cost = 12.5 AND start_date = '2026-05-01'", id));
        }

        [Fact]
        public void Add_WithEveryFieldEmpty_InsertsNothing()
        {
            Form1 main = SignIn();
            long before = (long)Sql("SELECT count(*) FROM app_data.objects");
            // After the error box closes, the add dialog is on top again and differs from the last
            // one answered, so it takes the fourth answer, Cancel.
            Answering(() => Click(main, "Добавить"), f => Click(f, "Сохранить"), Reply(DialogResult.OK), f => Click(f, "Отмена"));
            Assert.Equal("Заполните хотя бы одно поле", said.Single());
            Assert.Equal(before, Sql("SELECT count(*) FROM app_data.objects"));
        }

        [Fact]
        public void Edit_UpdatesTheChosenRowByItsKey()
        {
            // Created before signing in so the table list includes it.
            AddPairTable();
            Form1 main = SignIn();
            int id = AddObject(tag + "a", "old");
            int work = (int)Sql("INSERT INTO app_data.works (object_id, description) VALUES ($1, $2) RETURNING id_work", id, tag);
            Click(main, "Обновить");
            Choose(main, id);
            Answering(() => Click(main, "Редакт."), f =>
            {
                Assert.Equal("Редактирование objects", f.Text);
                Assert.Equal("old", Field(f, "address").Text);
                Field(f, "address").Text = "new";
                Click(f, "Сохранить");
            }, Reply(DialogResult.OK));
            // The empty boxes of NULL number and date columns stay NULL.
            Get<ComboBox>(main).SelectedItem = "works";
            Choose(main, work);
            Answering(() => Click(main, "Редакт."), f => Click(f, "Сохранить"), Reply(DialogResult.OK));
            // With a composite key only the chosen row changes.
            Get<ComboBox>(main).SelectedItem = tag;
            // Selects the row whose line (column 1) is 2, i.e. (1, 2, 'b'). Both rows share part
            // 1, so a key on part alone would hit both.
            Choose(main, 2, 1);
            Answering(() => Click(main, "Редакт."), f =>
            {
                Field(f, "note").Text = "new";
                Click(f, "Сохранить");
            }, Reply(DialogResult.OK));

            Assert.Equal(new[] { "Сохранено!", "Сохранено!", "Сохранено!" }, said.ToArray());
            Assert.Equal("new", Sql("SELECT address FROM app_data.objects WHERE id_object = $1", id));
            Assert.Equal(1L, Sql("SELECT count(*) FROM app_data.works WHERE id_work = $1 AND cost IS NULL AND start_date IS NULL", work));
            Assert.Equal("a,new", Sql($"SELECT string_agg(note, ',' ORDER BY line) FROM app_data.{tag}"));
        }

        [Fact]
        public void Delete_RemovesTheChosenRow_ButNotOneThatIsReferenced()
        {
            AddPairTable();
            Form1 main = SignIn();
            int free = AddObject(tag + "a", null);
            int used = AddObject(tag + "b", null);
            Sql("INSERT INTO app_data.works (object_id, description) VALUES ($1, $2)", used, tag);
            Click(main, "Обновить");

            Choose(main, free);
            // Each delete takes a Yes on the confirmation, then an OK on the result box.
            Answering(() => Click(main, "Удалить"), Reply(DialogResult.Yes), Reply(DialogResult.OK));
            Choose(main, used);
            Answering(() => Click(main, "Удалить"), Reply(DialogResult.Yes), Reply(DialogResult.OK));
            // With a composite key only the chosen row goes.
            Get<ComboBox>(main).SelectedItem = tag;
            Choose(main, 2, 1);
            Answering(() => Click(main, "Удалить"), Reply(DialogResult.Yes), Reply(DialogResult.OK));

            // The confirmation shows the first column's value, so the composite row (1, 2) reads
            // ID=1.
            Assert.Equal(new[] { $"Удалить запись ID={free}?", "Удалено!", $"Удалить запись ID={used}?",
                "Ошибка: Нельзя удалить! Есть связанные записи в других таблицах.", "Удалить запись ID=1?", "Удалено!" }, said.ToArray());
            // Only the referenced object remains.
            Assert.Equal(1L, Sql("SELECT count(*) FROM app_data.objects WHERE id_object IN ($1, $2)", free, used));
            Assert.Equal("a", Sql($"SELECT string_agg(note, ',') FROM app_data.{tag}"));
        }

        [Fact]
        public void ExportCsv_WritesTheShownRowsQuoted()
        {
            Form1 main = SignIn();
            // The address holds quotes, so the test checks that quotes are doubled in the CSV.
            int id = AddObject(tag + "a", "дом \"Б\"");
            // Searching by the tag leaves only this test's row shown.
            Get<TextBox>(main).Text = tag;
            string dir = Path.Combine(Path.GetTempPath(), tag);
            Directory.CreateDirectory(dir);
            string offered = null;
            try
            {
                Answering(() => Click(main, "Экспорт CSV"), f =>
                {
                    // The file-name box of the save dialog is found by its suggested text ending
                    // in .csv. The file goes into the temporary folder.
                    ComboBox name = All(f).OfType<ComboBox>().First(c => c.Text.EndsWith(".csv"));
                    offered = name.Text;
                    name.Text = Path.Combine(dir, offered);
                    ((Button)f.AcceptButton).PerformClick();
                }, Reply(DialogResult.OK));

                // Suggested name: table, an 8-digit date and a 6-digit time.
                Assert.Matches(@"^objects_\d{8}_\d{6}\.csv$", offered);
                Assert.StartsWith("Экспорт завершён!", said.Single());
                byte[] bytes = File.ReadAllBytes(Path.Combine(dir, offered));
                // The file starts with the UTF-8 byte order mark.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
                // Every field is quoted and inner quotes are doubled. Line ends are normalised to
                // CRLF before comparing.
                Assert.Equal($"\"id_object\",\"name\",\"address\"\r\n\"{id}\",\"{tag}a\",\"дом \"\"Б\"\"\"\r\n",
                    System.Text.Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Replace(Environment.NewLine, "\r\n"));
            }
            finally
            {
                // Recursive, so the exported file goes with the folder.
                Directory.Delete(dir, true);
            }
        }

        // The main window signed in as builder and shown, as Application.Run shows it.
        private Form1 SignIn()
        {
            Form1 main = null;
            Answering(() => main = new Form1(), Login("secret"));
            // Show plus DoEvents lets pending window messages run before the test reads or clicks
            // controls.
            main.Show();
            Application.DoEvents();
            return main;
        }

        private static Action<Form> Login(string password) => f =>
        {
            // Relies on the user box coming before the password box in control order.
            TextBox[] boxes = All(f).OfType<TextBox>().ToArray();
            boxes[0].Text = "builder";
            boxes[1].Text = password;
            Click(f, "Вход");
        };

        // Answers a message box: notes its text and closes it with the given button.
        private Action<Form> Reply(DialogResult result) => f =>
        {
            // Reads the dialog's private msgbox_text field by reflection. Reply therefore only
            // suits forms that have that field, or GetValue throws on the null field.
            said.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f));
            // Setting DialogResult on a modal form closes it with that result.
            f.DialogResult = result;
        };

        /// <summary>
        /// Runs the action and gives each modal dialog that opens meanwhile the next answer, in
        /// order. An answer runs from the message loop, so the dialogs it opens are answered too.
        /// A dialog left without an answer is closed, and the test fails.
        /// </summary>
        private static void Answering(Action action, params Action<Form>[] answers)
        {
            // Answers are consumed front to back, one per newly topmost dialog.
            var left = new Queue<Action<Form>>(answers);
            // The dialog last handed an answer; it is not answered again while its answer is still
            // pending.
            Form last = null;
            bool unanswered = false;
            // A Windows Forms timer ticks on the UI thread, including inside a dialog's modal
            // loop, which is how it sees dialogs opened by the action.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // The last visible modal form in OpenForms is the most recently opened dialog.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                    // A dialog becomes eligible again once another has been answered after it,
                    // which lets a reopened dialog take the next answer.
                    if (top == null || top == last) return;
                    last = top;
                    if (left.Count == 0)
                    {
                        unanswered = true;
                        top.Close();
                        return;
                    }
                    // Posted rather than run in the tick, so the answer runs from the dialog's own
                    // loop and dialogs it opens get later ticks.
                    top.BeginInvoke(left.Dequeue(), top);
                };
                timer.Start();
                action();
            }
            // Answers left over mean fewer dialogs appeared than expected.
            Assert.Empty(left);
            Assert.False(unanswered, "a dialog was left without an answer");
        }

        /// <summary>
        /// Depth-first, each control before its children, so "first" follows the form's control
        /// order.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private static T Get<T>(Control parent) where T : Control => All(parent).OfType<T>().First();

        /// <summary>
        /// Single fails unless exactly one text box bears the column's name.
        /// </summary>
        private static TextBox Field(Form form, string column) => All(form).OfType<TextBox>().Single(t => t.Name == column);

        /// <summary>
        /// The first button whose text matches exactly is clicked.
        /// </summary>
        private static void Click(Control parent, string text) => All(parent).OfType<Button>().First(b => b.Text == text).PerformClick();

        private static void Choose(Form1 main, int value, int column = 0)
        {
            DataGridView grid = Get<DataGridView>(main);
            // Clearing first leaves exactly one row selected.
            grid.ClearSelection();
            // The cell must hold an int, and exactly one row must match, or Single throws.
            grid.Rows.Cast<DataGridViewRow>().Single(r => (int)r.Cells[column].Value == value).Selected = true;
        }

        // A table of the tag's name whose primary key is two columns: rows (1, 1, 'a') and (1, 2, 'b').
        private void AddPairTable() =>
            Sql($"CREATE TABLE app_data.{tag} (part int, line int, note text, PRIMARY KEY (part, line)); INSERT INTO app_data.{tag} VALUES (1, 1, 'a'), (1, 2, 'b')");

        /// <summary>
        /// A null address is stored as NULL through Sql's DBNull mapping.
        /// </summary>
        private int AddObject(string name, string address) =>
            (int)Sql("INSERT INTO app_data.objects (name, address) VALUES ($1, $2) RETURNING id_object", name, address);

        /// <summary>
        /// Opens a new connection as builder per call and binds args positionally to $1, $2 and so
        /// on. It returns the first column of the first row, or null for statements without
        /// results.
        /// </summary>
        private static object Sql(string sql, params object[] args)
        {
            using (var conn = new NpgsqlConnection("Host=127.0.0.1;Database=dbwork;Username=builder;Password=secret"))
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                foreach (object a in args)
                    cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value });
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }
    }
}
