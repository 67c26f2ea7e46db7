/*
 * A WinForms browser for one PostgreSQL schema. The constructor runs a modal sign-in dialog, and a
 * successful test connection leaves the connection string in a field that every later query
 * reuses; each query opens its own connection. The main window lists the schema's base tables, and
 * choosing one loads it into a grid. From there the user can search text columns, add or edit rows
 * through a dialog built from information_schema column data, delete rows, and export the grid to
 * CSV. Edits and deletes find the row by its primary key columns through KeyCondition, and
 * database errors appear in message boxes, some codes with friendlier text.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Npgsql;
using NpgsqlTypes;

namespace ConstructionApp
{
    public class Form1 : Form
    {
        /// <summary>
        /// Holds the credentials of the last sign-in attempt and is set just before the test
        /// connection. ExecuteQuery and ExecuteNonQuery build every connection from it, so no query
        /// can run before sign-in finishes.
        /// </summary>
        private string connString;
        /// <summary>
        /// Passed as a parameter to the information_schema queries, but written straight into the
        /// SQL text of the SELECT, INSERT, UPDATE and DELETE statements without quotes, so it must
        /// stay a plain lowercase identifier.
        /// </summary>
        private string schema = "app_data";

        /// <summary>
        /// Its data source is replaced on each load or search, and its first selected row is the
        /// one that edit and delete act on.
        /// </summary>
        private DataGridView dgv = new DataGridView();
        private ComboBox cbTables = new ComboBox();
        private TextBox txtSearch = new TextBox();
        private Label lblStatus = new Label();
        private TableLayoutPanel topPanel = new TableLayoutPanel();

        /// <summary>
        /// Blocks in the sign-in dialog. InitMain runs inside the sign-in handler, so when
        /// Application.Run shows this form the main layout is already built, or the process has
        /// already exited.
        /// </summary>
        public Form1()
        {
            ShowLogin();
        }

        private void ShowLogin()
        {
            Form form = new Form();
            form.Text = "Вход";
            form.Size = new System.Drawing.Size(300, 200);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;

            Label lblLogin = new Label { Text = "Логин:", Location = new System.Drawing.Point(20, 30), Size = new System.Drawing.Size(60, 25) };
            TextBox txtUser = new TextBox { Location = new System.Drawing.Point(80, 30), Size = new System.Drawing.Size(180, 23) };
            Label lblPass = new Label { Text = "Пароль:", Location = new System.Drawing.Point(20, 65), Size = new System.Drawing.Size(60, 25) };
            TextBox txtPass = new TextBox { Location = new System.Drawing.Point(80, 65), Size = new System.Drawing.Size(180, 23), PasswordChar = '*' };

            Button btnLogin = new Button
            {
                Text = "Вход",
                Location = new System.Drawing.Point(100, 110),
                Size = new System.Drawing.Size(80, 30)
            };
            Button btnCancel = new Button
            {
                Text = "Выход",
                Location = new System.Drawing.Point(190, 110),
                Size = new System.Drawing.Size(80, 30)
            };

            btnLogin.Click += (s, e) =>
            {
                try
                {
                    // The host comes from the PGHOST environment variable when that is set,
                    // otherwise from a fixed default. Port and database are fixed, and user name
                    // and password come from the boxes. IncludeErrorDetail adds server-side detail
                    // to exception messages, which are shown to the user as they are.
                    var csb = new NpgsqlConnectionStringBuilder
                    {
                        Host = Environment.GetEnvironmentVariable("PGHOST") ?? "203.0.113.10",
                        Port = 5432,
                        Database = "dbwork",
                        Username = txtUser.Text,
                        Password = txtPass.Text,
                        IncludeErrorDetail = true
                    };
                    connString = csb.ConnectionString;
                    using (NpgsqlConnection conn = new NpgsqlConnection(connString))
                    {
                        // Opening and at once closing a connection checks host and credentials. On
                        // failure the exception goes to the catch below, and the dialog stays open
                        // for another try.
                        conn.Open(); // проверяем подключение
                    }
                    // Setting DialogResult closes the modal dialog once this handler returns.
                    // InitMain builds the main window before that happens.
                    form.DialogResult = DialogResult.OK;
                    InitMain();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка входа: " + ex.Message);
                }
            };

            // Ends the process at once; ShowDialog never returns in this case.
            btnCancel.Click += (s, e) => Environment.Exit(0);

            form.Controls.AddRange(new Control[] { lblLogin, txtUser, lblPass, txtPass, btnLogin, btnCancel });
            // Closing the dialog without signing in ends the program, as "Выход" does.
            if (form.ShowDialog() != DialogResult.OK) Environment.Exit(0);
        }

        /// <summary>
        /// Lays out the main window: a top bar of eight columns (table picker, search box, five
        /// buttons, status label) and a grid that fills the rest.
        /// </summary>
        private void InitMain()
        {
            this.Text = "Управление БД";
            this.Size = new System.Drawing.Size(1100, 650);
            this.StartPosition = FormStartPosition.CenterScreen;

            // Панель управления
            topPanel.Dock = DockStyle.Top;
            topPanel.Height = 45;
            // Widths come from the ColumnStyles below, in column order. The last one is
            // percent-sized, so the status label takes whatever width is left.
            topPanel.ColumnCount = 8;
            topPanel.RowCount = 1;
            topPanel.Padding = new Padding(5);
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            cbTables.DropDownStyle = ComboBoxStyle.DropDownList;
            cbTables.Dock = DockStyle.Fill;

            txtSearch.Dock = DockStyle.Fill;
            // Each keystroke runs a new database search. Clearing the box reloads the full table.
            txtSearch.TextChanged += (s, e) => Search();

            Button btnRefresh = new Button { Text = "Обновить", Dock = DockStyle.Fill };
            btnRefresh.Click += (s, e) => LoadData();

            Button btnAdd = new Button { Text = "Добавить", Dock = DockStyle.Fill };
            btnAdd.Click += (s, e) => AddRecord();

            Button btnEdit = new Button { Text = "Редакт.", Dock = DockStyle.Fill };
            btnEdit.Click += (s, e) => EditRecord();

            Button btnDelete = new Button { Text = "Удалить", Dock = DockStyle.Fill };
            btnDelete.Click += (s, e) => DeleteRecord();

            Button btnExport = new Button { Text = "Экспорт CSV", Dock = DockStyle.Fill };
            btnExport.Click += (s, e) => ExportToCsv();

            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            topPanel.Controls.Add(cbTables, 0, 0);
            topPanel.Controls.Add(txtSearch, 1, 0);
            topPanel.Controls.Add(btnRefresh, 2, 0);
            topPanel.Controls.Add(btnAdd, 3, 0);
            topPanel.Controls.Add(btnEdit, 4, 0);
            topPanel.Controls.Add(btnDelete, 5, 0);
            topPanel.Controls.Add(btnExport, 6, 0);
            topPanel.Controls.Add(lblStatus, 7, 0);

            // DataGridView
            dgv.Dock = DockStyle.Fill;
            dgv.AllowUserToAddRows = false;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.ReadOnly = true;
            // Double-clicking the grid opens the edit dialog for the selected row, or shows the
            // warning when no row is selected.
            dgv.DoubleClick += (s, e) => EditRecord();
            dgv.ClearSelection();

            // The grid is added before the top panel, so the Top-docked panel is laid out first
            // and the Fill grid gets only the space below it. In the reverse order the grid would
            // sit under the panel.
            this.Controls.Add(dgv);
            this.Controls.Add(topPanel);

            // Выбор таблицы - загружает данные сразу
            cbTables.SelectedIndexChanged += (s, e) => LoadData();

            // Selecting the first table fires SelectedIndexChanged and so loads its rows. That is
            // why the handler is attached before this call.
            LoadTables();
        }

        /// <summary>
        /// Only base tables of the schema are listed, so views are left out, sorted by name. With
        /// no tables nothing is selected and the grid stays empty.
        /// </summary>
        private void LoadTables()
        {
            try
            {
                DataTable tables = ExecuteQuery(
                    "SELECT table_name FROM information_schema.tables WHERE table_schema = @schema AND table_type = 'BASE TABLE' ORDER BY table_name",
                    new NpgsqlParameter("schema", schema));

                cbTables.Items.Clear();
                foreach (DataRow row in tables.Rows)
                    cbTables.Items.Add(row["table_name"]);

                if (cbTables.Items.Count > 0)
                    cbTables.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки таблиц: " + ex.Message);
            }
        }

        private void LoadData()
        {
            // With no table selected (an empty schema or a failed table load) there is nothing to
            // load.
            if (cbTables.SelectedItem == null) return;

            try
            {
                string table = cbTables.SelectedItem.ToString();
                // Double quotes around the table name make mixed-case names match exactly.
                DataTable dt = ExecuteQuery($"SELECT * FROM {schema}.\"{table}\"");
                dgv.DataSource = dt;
                // Because AllowUserToAddRows is false, the grid's row count equals the number of
                // data rows.
                lblStatus.Text = $"Записей: {dgv.Rows.Count}";
                dgv.ClearSelection();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки данных: " + ex.Message);
            }
        }

        private void Search()
        {
            // Blank or whitespace-only search text shows the whole table again.
            if (cbTables.SelectedItem == null || string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                LoadData();
                return;
            }

            try
            {
                string table = cbTables.SelectedItem.ToString();
                string search = txtSearch.Text;

                // Only columns whose data_type is one of the listed names are searched. Example:
                // for a table with an integer id and a varchar name, searching "ab" builds WHERE
                // "name" ILIKE @search with the value "%ab%".
                DataTable cols = ExecuteQuery(@"
                    SELECT column_name FROM information_schema.columns 
                    WHERE table_schema=@schema AND table_name=@table 
                    AND data_type IN ('text', 'varchar', 'character varying')",
                    new NpgsqlParameter("schema", schema),
                    new NpgsqlParameter("table", table));

                string where = "";
                foreach (DataRow c in cols.Rows)
                    where += $"\"{c["column_name"]}\" ILIKE @search OR ";

                // Each column adds a trailing " OR ", so the last four characters are cut off.
                // With no matching columns, where stays empty and every row comes back.
                if (where.Length > 0)
                    where = "WHERE " + where.Substring(0, where.Length - 4);

                // ILIKE with the text wrapped in % matches it anywhere in the value, ignoring
                // case. A % or _ typed by the user acts as a wildcard.
                dgv.DataSource = ExecuteQuery($"SELECT * FROM {schema}.\"{table}\" {where}",
                    new NpgsqlParameter("search", "%" + search + "%"));
                lblStatus.Text = $"Найдено: {dgv.Rows.Count}";
                dgv.ClearSelection();
            }
            catch
            {
                // Any failed search falls back to the unfiltered table without a message.
                LoadData();
            }
        }

        /// <summary>
        /// Passing no row puts the dialog in insert mode. The dialog reloads the grid itself after
        /// a save.
        /// </summary>
        private void AddRecord()
        {
            if (cbTables.SelectedItem == null) return;

            string table = cbTables.SelectedItem.ToString();
            dgv.ClearSelection();
            
            using (Form form = CreateEditForm(table, null))
                form.ShowDialog();
        }

        /// <summary>
        /// The first selected row is passed on. The dialog fills its boxes from that row's cells,
        /// and at save time takes the key values for the WHERE clause from the same cells.
        /// </summary>
        private void EditRecord()
        {
            if (dgv.SelectedRows.Count == 0)
            {
                MessageBox.Show("Выберите запись для редактирования", "Внимание", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string table = cbTables.SelectedItem.ToString();
            DataGridViewRow row = dgv.SelectedRows[0];
            using (Form form = CreateEditForm(table, row))
                form.ShowDialog();
        }

        private void DeleteRecord()
        {
            if (dgv.SelectedRows.Count == 0)
            {
                MessageBox.Show("Выберите запись для удаления", "Внимание", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string table = cbTables.SelectedItem.ToString();
            // The row is deleted by its primary key. A table without one falls back to the first grid
            // column, which is the table's first column in SELECT * order.
            string idCol = dgv.Columns[0].Name;
            // The first cell is read before confirmation for the prompt and as the fallback key.
            // With a composite key the prompt shows only the first key column.
            object id = dgv.SelectedRows[0].Cells[0].Value;

            if (MessageBox.Show($"Удалить запись ID={id}?", "Подтверждение", 
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                var parameters = new System.Collections.Generic.List<NpgsqlParameter>();
                // KeyCondition adds one parameter per primary key column to the list. For example,
                // a key (order_id, line_no) gives "order_id" = @k0 AND "line_no" = @k1. An empty
                // result means no key was found, and the single id parameter is used instead.
                string where = KeyCondition(table, dgv.SelectedRows[0], parameters);
                if (where == "")
                {
                    where = $"\"{idCol}\" = @id";
                    parameters.Add(new NpgsqlParameter("id", id));
                }
                ExecuteNonQuery($"DELETE FROM {schema}.\"{table}\" WHERE {where}", parameters.ToArray());
                // Reloading keeps the grid, the record count and the selection in step with the
                // table after the row is gone.
                LoadData();
                MessageBox.Show("Удалено!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                // SQLSTATE 23503 is a foreign key violation. It is recognised from the message
                // text, not from the exception type.
                if (msg.Contains("foreign key") || msg.Contains("23503"))
                    msg = "Нельзя удалить! Есть связанные записи в других таблицах.";
                MessageBox.Show("Ошибка: " + msg, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes what the grid shows at that moment (the full table or a search result), not a
        /// fresh query.
        /// </summary>
        private void ExportToCsv()
        {
            if (dgv.Rows.Count == 0)
            {
                MessageBox.Show("Нет данных для экспорта", "Внимание", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "CSV файлы|*.csv";
            sfd.DefaultExt = "csv";
            // The suggested name joins the table name with the local time down to the second, so
            // repeated exports of one table get different names.
            sfd.FileName = $"{cbTables.SelectedItem}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

            if (sfd.ShowDialog() != DialogResult.OK) return;

            try
            {
                // Passing false overwrites an existing file. Encoding.UTF8 writes a byte-order
                // mark at the start of the file.
                using (var sw = new System.IO.StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8))
                {
                    for (int i = 0; i < dgv.Columns.Count; i++)
                    {
                        // Header cells are quoted and joined by commas, with no comma after the
                        // last one.
                        sw.Write("\"" + dgv.Columns[i].HeaderText + "\"");
                        if (i < dgv.Columns.Count - 1) sw.Write(",");
                    }
                    sw.WriteLine();

                    foreach (DataGridViewRow row in dgv.Rows)
                    {
                        if (!row.IsNewRow)
                        {
                            for (int i = 0; i < dgv.Columns.Count; i++)
                            {
                                // Null cells become empty text, and DBNull.Value also turns into
                                // an empty string through ToString. Other values use ToString, so
                                // numbers and dates follow the current culture.
                                string cell = row.Cells[i].Value?.ToString() ?? "";
                                // Each cell is quoted with inner quotes doubled, so He said "hi"
                                // is written as "He said ""hi""".
                                sw.Write("\"" + cell.Replace("\"", "\"\"") + "\"");
                                if (i < dgv.Columns.Count - 1) sw.Write(",");
                            }
                            sw.WriteLine();
                        }
                    }
                }
                MessageBox.Show("Экспорт завершён!\n" + sfd.FileName, "Успех", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка экспорта: " + ex.Message, "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Форма добавления/редактирования - АВТОГЕНЕРАЦИЯ ИЗ БД
        private Form CreateEditForm(string table, DataGridViewRow row)
        {
            // A null row means insert mode, otherwise update mode. The caller shows the form and
            // disposes of it. Columns are read in table order, so fields appear in the order the
            // table defines them.
            Form form = new Form();
            form.Text = (row == null) ? "Добавление в " + table : "Редактирование " + table;
            form.Size = new System.Drawing.Size(450, 500);
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MinimizeBox = false;
            form.MaximizeBox = false;

            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            panel.AutoScroll = true;

            var fields = new System.Collections.Generic.Dictionary<string, TextBox>();

            // ПОЛУЧАЕМ СТРУКТУРУ ТАБЛИЦЫ ИЗ БД
            DataTable columns = ExecuteQuery(@"
                SELECT column_name, data_type, is_identity, column_default
                FROM information_schema.columns 
                WHERE table_schema = @schema AND table_name = @table
                ORDER BY ordinal_position",
                new NpgsqlParameter("schema", schema),
                new NpgsqlParameter("table", table));

            // Получаем первичный ключ
            DataTable pkInfo = ExecuteQuery(@"
                SELECT kcu.column_name
                FROM information_schema.table_constraints tc
                JOIN information_schema.key_column_usage kcu 
                    ON tc.constraint_name = kcu.constraint_name
                WHERE tc.constraint_type = 'PRIMARY KEY' 
                    AND tc.table_schema = @schema
                    AND tc.table_name = @table",
                new NpgsqlParameter("schema", schema),
                new NpgsqlParameter("table", table));

            string idCol = "";
            // With a composite key, only the first key column is left out of the form. idCol stays ""
            // when the table has no primary key.
            if (pkInfo.Rows.Count > 0)
                idCol = pkInfo.Rows[0]["column_name"].ToString();

            // y is the top of the next field row, and each row adds 35 pixels. Five fields leave y
            // at 185, so the buttons sit at 195.
            int y = 10;
            foreach (DataRow col in columns.Rows)
            {
                string colName = col["column_name"].ToString();
                // A column is skipped when it is an identity column, has any column_default
                // (serial columns included) or matches the key and prefix checks below. Skipped
                // columns can't be changed from this dialog; on insert the database fills them.
                bool isIdentity = col["is_identity"].ToString() == "YES";
                bool hasDefault = !string.IsNullOrEmpty(col["column_default"].ToString());

                // ПРОПУСКАЕМ автоинкрементные и поля с default (id_ и т.д.)
                if (colName == idCol || isIdentity || hasDefault || colName.StartsWith("id_"))
                    continue;

                Label lbl = new Label
                {
                    Text = colName + ":",
                    Location = new System.Drawing.Point(10, y),
                    Size = new System.Drawing.Size(120, 25),
                    TextAlign = System.Drawing.ContentAlignment.MiddleRight
                };
                TextBox txt = new TextBox
                {
                    Name = colName,
                    Location = new System.Drawing.Point(140, y),
                    Size = new System.Drawing.Size(260, 25)
                };
                
                // Cells are looked up by column name. Every shown column is in the grid, because
                // the grid holds SELECT * of the same table. Null and DBNull leave the box empty.
                if (row != null && row.Cells[colName].Value != null && row.Cells[colName].Value != DBNull.Value)
                    txt.Text = row.Cells[colName].Value.ToString();
                
                fields[colName] = txt;
                panel.Controls.Add(lbl);
                panel.Controls.Add(txt);
                y += 35;
            }

            // When every column is skipped, a notice takes the place of the fields and the buttons
            // move to y + 10 = 70.
            if (fields.Count == 0)
            {
                Label noFields = new Label
                {
                    Text = "Нет полей для ввода\n(все поля заполняются автоматически)",
                    Location = new System.Drawing.Point(10, 10),
                    Size = new System.Drawing.Size(400, 50),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                };
                panel.Controls.Add(noFields);
                y = 60;
            }

            Button btnSave = new Button
            {
                Text = "Сохранить",
                Location = new System.Drawing.Point(120, y + 10),
                Size = new System.Drawing.Size(100, 35)
            };
            Button btnCancel = new Button
            {
                Text = "Отмена",
                Location = new System.Drawing.Point(230, y + 10),
                Size = new System.Drawing.Size(100, 35)
            };

            btnCancel.Click += (s, e) => form.Close();

            // Builds one statement from the current box texts and runs it, then closes the dialog,
            // reloads the grid and confirms. On any error the dialog stays open with the entered
            // values kept.
            btnSave.Click += (s, e) =>
            {
                try
                {
                    var parameters = new System.Collections.Generic.List<NpgsqlParameter>();
                    if (row == null)
                    {
                        // INSERT
                        var colNames = new System.Collections.Generic.List<string>();
                        var vals = new System.Collections.Generic.List<string>();
                        
                        foreach (var f in fields)
                        {
                            // Values are trimmed. On insert an empty box leaves its column out of
                            // the statement, so the column's default or NULL applies.
                            string val = f.Value.Text.Trim();
                            if (!string.IsNullOrEmpty(val))
                            {
                                colNames.Add($"\"{f.Key}\"");
                                vals.Add("@p" + parameters.Count);
                                // parameters.Count is read before the Add, so names and
                                // placeholders agree: two filled fields give VALUES (@p0, @p1).
                                // The Unknown type sends the text for the server to convert to the
                                // column's type, and a value it cannot convert raises an error
                                // that is handled below.
                                parameters.Add(new NpgsqlParameter("p" + parameters.Count, NpgsqlDbType.Unknown) { Value = val });
                            }
                        }
                        
                        if (colNames.Count == 0)
                        {
                            MessageBox.Show("Заполните хотя бы одно поле", "Ошибка", 
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        
                        string insertSql = $"INSERT INTO {schema}.\"{table}\" ({string.Join(", ", colNames)}) VALUES ({string.Join(", ", vals)})";
                        ExecuteNonQuery(insertSql, parameters.ToArray());
                    }
                    else
                    {
                        // UPDATE
                        var sets = new System.Collections.Generic.List<string>();
                        foreach (var f in fields)
                        {
                            string val = f.Value.Text.Trim();
                            // Every shown field goes into SET, including empty ones. An empty box
                            // is written as NULL, as it is left NULL on Add.
                            sets.Add($"\"{f.Key}\" = @p{parameters.Count}");
                            parameters.Add(new NpgsqlParameter("p" + parameters.Count, NpgsqlDbType.Unknown) { Value = val == "" ? (object)DBNull.Value : val });
                        }
                        // KeyCondition adds k0, k1, … after p0…pN in the same list, so the names
                        // never clash. Key values come from the grid row as it was loaded, not
                        // from the boxes, so changing a shown key column still updates the
                        // original row.
                        string sql = $"UPDATE {schema}.\"{table}\" SET {string.Join(", ", sets)} WHERE {KeyCondition(table, row, parameters)}";
                        ExecuteNonQuery(sql, parameters.ToArray());
                    }
                    // The dialog closes before LoadData rebinds the main grid, and the success box
                    // appears after that.
                    form.Close();
                    LoadData();
                    MessageBox.Show("Сохранено!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    // Checked in this order, and the first match wins: 23505 unique violation,
                    // 23502 not-null violation, 23503 foreign key violation. Any other error shows
                    // its raw message.
                    if (msg.Contains("duplicate key") || msg.Contains("23505"))
                        msg = "Такая запись уже существует! Введите другое значение.";
                    else if (msg.Contains("not null") || msg.Contains("23502"))
                        msg = "Заполните все поля!";
                    else if (msg.Contains("foreign key") || msg.Contains("23503"))
                        msg = "Ошибка: проверьте что ссылаетесь на существующую запись.";
                    
                    MessageBox.Show("Ошибка: " + msg, "Ошибка", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            panel.Controls.Add(btnSave);
            panel.Controls.Add(btnCancel);
            form.Controls.Add(panel);

            return form;
        }

        /// <summary>
        /// The WHERE condition that finds the grid row by every primary key column of the table, with
        /// a parameter k0..kN for each. Empty when the table has no primary key.
        /// </summary>
        private string KeyCondition(string table, DataGridViewRow row, System.Collections.Generic.List<NpgsqlParameter> parameters)
        {
            // The join matches both constraint schema and constraint name, so a constraint with
            // the same name in another schema adds no columns. There is no ORDER BY, but the
            // conditions are ANDed, so their order does not change which row matches. Parameters
            // go into the caller's list so they share one command.
            DataTable pkInfo = ExecuteQuery(@"
                SELECT kcu.column_name
                FROM information_schema.table_constraints tc
                JOIN information_schema.key_column_usage kcu
                    ON tc.constraint_schema = kcu.constraint_schema AND tc.constraint_name = kcu.constraint_name
                WHERE tc.constraint_type = 'PRIMARY KEY' AND tc.table_schema = @schema AND tc.table_name = @table",
                new NpgsqlParameter("schema", schema),
                new NpgsqlParameter("table", table));

            var keys = new System.Collections.Generic.List<string>();
            foreach (DataRow k in pkInfo.Rows)
            {
                string key = k["column_name"].ToString();
                // keys.Count is read before the next line adds to it, so the parameter name and
                // its placeholder agree: the first key gets k0, the second k1. The cell is found
                // by column name, which works because grid columns take the names of the result
                // columns.
                parameters.Add(new NpgsqlParameter("k" + keys.Count, row.Cells[key].Value));
                keys.Add($"\"{key}\" = @k{keys.Count}");
            }
            return string.Join(" AND ", keys);
        }

        /// <summary>
        /// Opens a new connection for each call and closes it on return. Rows fill an untyped
        /// DataTable with one column per result column; with no rows the table is empty but keeps
        /// its columns.
        /// </summary>
        private DataTable ExecuteQuery(string sql, params NpgsqlParameter[] parameters)
        {
            DataTable dt = new DataTable();
            using (NpgsqlConnection conn = new NpgsqlConnection(connString))
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(cmd))
                    {
                        conn.Open();
                        da.Fill(dt);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// The affected-row count is discarded, so an UPDATE or DELETE whose WHERE matches no row
        /// finishes without any error.
        /// </summary>
        private void ExecuteNonQuery(string sql, params NpgsqlParameter[] parameters)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(connString))
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
                {
                    cmd.Parameters.AddRange(parameters);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
    /// <summary>
    /// Entry point. STAThread puts the UI thread in the single-threaded apartment that WinForms
    /// dialogs need.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Has to run before the first window is created, which is why it comes before new
            // Form1() and its sign-in dialog.
            Application.SetCompatibleTextRenderingDefault(false);
            // The Form1 constructor shows the sign-in dialog modally before the main message loop
            // starts.
            Application.Run(new Form1());
        }
    }
}
