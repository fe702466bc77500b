namespace IxlaTec.Server;

/// <summary>
/// Initial is "1" for a ticked checkbox; Choices turns the field into a fixed drop-down list unless
/// Check is set.
/// </summary>
internal sealed record Field(
    string Label,
    string Initial = "",
    bool Password = false,
    bool Check = false,
    string Hint = "",
    IReadOnlyList<string>? Choices = null);

/// <summary>
/// A small modal dialog whose layout, OK and Cancel all come from one place. Whoever
/// builds a dialog passes the fields and a validator; that is all it says about how
/// the pieces sit together. It is a <see cref="Form"/> because the caller needs a
/// <see cref="DialogResult"/>.
/// </summary>
internal sealed class FieldDialog : Form
{
    public IReadOnlyList<string> Values { get; private set; } = Array.Empty<string>();

    private readonly List<Control> _inputs = new();
    private readonly Label _error = new() { AutoSize = true };
    private readonly Func<IReadOnlyList<string>, IReadOnlyList<string>> _validate;

    /// <param name="validate">Returns an empty list when the values are acceptable,
    /// otherwise one line per problem, which is shown above OK and keeps the dialog open.</param>
    /// <param name="extra">Called with the finished dialog, to add anything further.</param>
    public FieldDialog(string title, string intro, IReadOnlyList<Field> fields,
        Func<IReadOnlyList<string>, IReadOnlyList<string>> validate,
        Action<FieldDialog>? extra = null)
    {
        _validate = validate;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = UiStyle.BaseFont;
        Padding = new Padding(14);

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        int row = 0;

        if (intro.Length > 0)
        {
            var para = new Label { Text = intro, AutoSize = true, MaximumSize = new Size(560, 0),
                Margin = new Padding(0, 0, 0, 10) };
            grid.Controls.Add(para, 0, row); grid.SetColumnSpan(para, 2);
            row++;
        }

        foreach (Field f in fields)
        {
            // Check takes priority over Choices, and an empty Choices list falls back to a text
            // box.
            Control input = f.Check
                ? new CheckBox { Text = f.Label, Checked = f.Initial == "1", AutoSize = true }
                : f.Choices is { Count: > 0 }
                    ? MakeCombo(f)
                    : new TextBox { Width = 380, Text = f.Initial, UseSystemPasswordChar = f.Password };

            // A checkbox carries its own text, so column 0 is left empty for it.
            if (!f.Check)
                grid.Controls.Add(new Label { Text = f.Label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            grid.Controls.Add(input, 1, row);
            row++;

            if (f.Hint.Length > 0)
            {
                grid.Controls.Add(new Label { Text = f.Hint, AutoSize = true, ForeColor = UiStyle.Muted,
                    MaximumSize = new Size(380, 0) }, 1, row);
                row++;
            }
            // Inputs are stored in field order, so Values[i] and Input(i) line up with fields[i].
            _inputs.Add(input);
        }

        // The error label sits in column 1 directly above the buttons and stays empty until
        // validation fails.
        grid.Controls.Add(_error, 1, row);
        row++;

        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        ok.Click += delegate { Accept(); };
        AcceptButton = ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        // With RightToLeft flow the first control added goes on the right, so OK ends up to the
        // left of Cancel.
        buttons.Controls.Add(ok);
        grid.Controls.Add(buttons, 1, row);

        Controls.Add(grid);
        // Runs after the layout is complete, so extra can reach inputs through Input(index).
        extra?.Invoke(this);
    }

    public Control Input(int index) => _inputs[index];

    private static ComboBox MakeCombo(Field f)
    {
        var combo = new ComboBox { Width = 380, DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(f.Choices!.Cast<object>().ToArray());
        // An Initial value that is not one of the choices falls back to the first choice; a
        // DropDownList cannot hold free text.
        combo.SelectedItem = f.Choices!.Contains(f.Initial) ? f.Initial : f.Choices![0];
        return combo;
    }

    private void Accept()
    {
        // Checkboxes give "1" or "0", the same encoding that Initial uses.
        var values = _inputs.Select(c => c is CheckBox cb ? (cb.Checked ? "1" : "0")
            : c is ComboBox cbo ? (cbo.SelectedItem?.ToString() ?? "")
            : c.Text).ToList();

        var problems = _validate(values);
        // Returning without setting DialogResult keeps the dialog open, and Values stays as it
        // was.
        if (problems.Count > 0) { _error.Text = string.Join("\n", problems); return; }

        Values = values;
        // Setting DialogResult on a modal form closes it.
        DialogResult = DialogResult.OK;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // These buffers often hold secrets; drop them once the dialog is gone.
        foreach (TextBox t in _inputs.OfType<TextBox>().Where(t => t.UseSystemPasswordChar))
            t.Clear();
        base.OnFormClosed(e);
    }
}
