/*
 * Lets an administrator choose, for each Remote Desktop user or for the default entry, which
 * non-menu published programs appear in their App Menu. Selecting a row in _users runs
 * LoadSelection, which reads _config to set the inherit box, the ticks and the hint. Save writes
 * the selected key's list, or null to inherit, through _config.Set, logs it, then reloads. The
 * _loading flag keeps the inherit handler out of LoadSelection's own changes.
 */
using IxlaTec.Core.Server;

namespace IxlaTec.Server;

/// <summary>The "App Menu for users" page: which programs each RDP user sees in
/// their launcher (or the default set when they have no list of their own).</summary>
internal sealed class AppAssignmentForm : Form
{
    /// <summary>
    /// Always item 0 of _users; SelectedKey maps this row to AppMenuConfig.EveryoneElse rather than
    /// to the label text.
    /// </summary>
    private const string EveryoneLabel = "Everyone else (default)";

    private readonly AppMenuConfig _config;
    private readonly IReadOnlyList<PublishedApp> _programs;   // plain apps - a Menu row doesn't launch
    private readonly AuditLog _audit;

    private readonly ListBox _users = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly CheckBox _inherit = new() { AutoSize = true };
    private readonly CheckedListBox _apps = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly Label _hint = new()
    {
        AutoSize = true,
        ForeColor = UiStyle.Muted,
        MaximumSize = new Size(380, 0),
    };
    /// <summary>
    /// Set during LoadSelection so the inherit handler doesn't override the _apps.Enabled value
    /// that LoadSelection sets itself.
    /// </summary>
    private bool _loading;

    public AppAssignmentForm(AppMenuConfig config, IReadOnlyList<PublishedApp> programs,
        IEnumerable<string> userNames, AuditLog audit)
    {
        _config = config;
        // _apps rows are added in this list's order, so row i is always _programs[i];
        // LoadSelection and Save both index by that.
        _programs = programs.Where(p => !p.IsMenu).ToList();
        _audit = audit;
        Text = "App Menu for users";
        Size = new Size(760, 480);
        MinimumSize = new Size(640, 400);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiStyle.BaseFont;
        Padding = new Padding(12);

        _users.Items.Add(EveryoneLabel);
        foreach (string u in userNames) _users.Items.Add(u);
        foreach (PublishedApp p in _programs)
            _apps.Items.Add(p.Name + "  (" + p.Alias + ")");

        // Left: who.   Right: what they see.
        Panel left = new() { Dock = DockStyle.Left, Width = 250, Padding = new Padding(0, 0, 12, 0) };
        left.Controls.Add(_users);
        left.Controls.Add(new Label { Text = "Remote Desktop users", Dock = DockStyle.Top, Height = 26, Font = UiStyle.BoldFont });

        Panel right = new() { Dock = DockStyle.Fill };
        right.Controls.Add(_apps);
        FlowLayoutPanel rightTop = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        rightTop.Controls.Add(new Label { Text = "Programs shown in this user's App Menu", AutoSize = true, Font = UiStyle.BoldFont });
        rightTop.Controls.Add(_inherit);
        right.Controls.Add(rightTop);

        FlowLayoutPanel bottom = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        bottom.Controls.Add(_hint);
        FlowLayoutPanel buttons = new() { AutoSize = true };
        Button apply = new() { Text = "Save for this user", AutoSize = true };
        Button close = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(apply);
        buttons.Controls.Add(close);
        bottom.Controls.Add(buttons);
        right.Controls.Add(bottom);

        Controls.Add(right);   // Fill first, then the Left panel, so Fill fills the remainder
        Controls.Add(left);
        CancelButton = close;

        _users.SelectedIndexChanged += delegate { LoadSelection(); };
        _inherit.CheckedChanged += delegate { if (!_loading) _apps.Enabled = !_inherit.Checked; };
        apply.Click += delegate { Save(); };

        // Selecting index 0 fires SelectedIndexChanged, so the form opens with the default entry
        // already loaded.
        _users.SelectedIndex = 0;
    }

    /// <summary>
    /// Index -1 (nothing selected) also falls back to the default key.
    /// </summary>
    private string SelectedKey => _users.SelectedIndex <= 0 ? AppMenuConfig.EveryoneElse : (string)_users.SelectedItem!;

    private void LoadSelection()
    {
        _loading = true;
        string key = SelectedKey;
        IReadOnlyDictionary<string, IReadOnlyList<string>> map = _config.Assignments;

        bool isDefault = key == AppMenuConfig.EveryoneElse;
        _inherit.Text = isDefault ? "Show ALL published programs" : "Same as 'Everyone else'";

        bool hasOwn = map.TryGetValue(key, out IReadOnlyList<string>? own);
        // A key absent from Assignments inherits: the box is ticked and the list greyed out.
        _inherit.Checked = !hasOwn;
        _apps.Enabled = hasOwn;

        // A named user's ticks are whatever AppsFor resolves, their own list or the inherited one;
        // for the default entry with no list, every program is ticked, e.g. all 3 of 3, matching
        // "Show ALL".
        IReadOnlyList<string> shown = !isDefault
            ? _config.AppsFor(key, _programs).Select(p => p.Alias).ToList()
            : hasOwn ? own! : _programs.Select(p => p.Alias).ToList();

        for (int i = 0; i < _programs.Count; i++)
            _apps.SetItemChecked(i, shown.Contains(_programs[i].Alias, StringComparer.OrdinalIgnoreCase));

        _hint.Text = isDefault
            ? "Applies to every user who has no list of their own."
            : $"{key} sees: " + string.Join(", ", _config.AppsFor(key, _programs).Select(p => p.Name).DefaultIfEmpty("nothing")) + ".";
        _loading = false;
    }

    private void Save()
    {
        string key = SelectedKey;
        // Inheriting saves null, logged as "default"; otherwise the ticked rows' aliases, which
        // may be an empty list, logged as "(none)".
        List<string>? apps = _inherit.Checked ? null
            : _apps.CheckedIndices.Cast<int>().Select(i => _programs[i].Alias).ToList();
        try
        {
            _config.Set(key, apps);
            _audit.Write("App Menu: " + key + " = " + (apps is null ? "default" : string.Join(", ", apps.DefaultIfEmpty("(none)"))), "OK");
            // Reload so the ticks and hint reflect what was stored; the hint is then prefixed with
            // "Saved."
            LoadSelection();
            _hint.Text = "Saved. " + _hint.Text + " Changes show the next time the user opens the App Menu.";
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Only these exception types are shown as a warning; the form stays open with the
            // user's choices still ticked.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
