/*
 * Shows the physical output settings in an editable grid, lets the user add or remove rows, and
 * plays a test tone or click on the selected row's endpoint. The constructor builds one row per
 * setting in Result, and each row keeps a copy of its setting in Tag. Rows() rebuilds settings
 * from the cell values. ReadRows runs on Save and checks the endpoint rule, and the dialog closes
 * with OK only when that check passes. Test keeps at most one diagnostic player alive in a shared
 * field, and FormClosing disposes it.
 */
namespace CalvaTo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal sealed class OutputLayoutForm : Form
{
    /// <summary>
    /// The endpoints that exist now. They fill every row's endpoint list, let AddNew pick an unused
    /// device and let Test look up the device to play on.
    /// </summary>
    private readonly IReadOnlyList<AudioEndpoint> endpoints;
    /// <summary>
    /// The single running test player. Test disposes it before making a new one, and FormClosing
    /// disposes it when the dialog closes.
    /// </summary>
    private OutputDiagnosticPlayer? diagnostic;

    /// <summary>
    /// Starts as Copy() of each incoming setting and is replaced with the rows read by ReadRows
    /// when Save is pressed.
    /// </summary>
    public List<PhysicalOutputSetting> Result { get; private set; }

    private readonly DataGridView grid = new()
    {
        Dock = DockStyle.Fill,
        AutoGenerateColumns = false,
        AllowUserToAddRows = false,
        BackgroundColor = System.Drawing.Color.FromArgb(10, 14, 11),
        ForeColor = System.Drawing.Color.Black
    };

    public OutputLayoutForm(IEnumerable<PhysicalOutputSetting> additional, IReadOnlyList<AudioEndpoint> endpoints, int latencyMs,
        bool allowAdditional = true)
    {
        this.endpoints = endpoints;
        Result = additional.Select(x => x.Copy()).ToList();
        Text = allowAdditional ? "CalvaTo Physical Outputs" : "CalvaTo Fifth Output — independent device, level, delay and mute";
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new System.Drawing.Size(1040, 430);
        MinimumSize = new System.Drawing.Size(880, 360);
        StartPosition = FormStartPosition.CenterParent;
        // Column order is fixed. AddRow, Rows and Test read cells by position 0–8, so inserting or
        // moving a column shifts all of those indexes.
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "ON", Width = 42 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "NAME", Width = 130 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Role", HeaderText = "ROLE", Width = 110 });
        grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Endpoint", HeaderText = "WINDOWS ENDPOINT", Width = 210, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton });
        // Mix cells hold enum names as strings. AddRow writes DefaultMix.ToString(), and Rows
        // parses the name back.
        grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Mix", HeaderText = "DEFAULT MIX", Width = 95, DataSource = Enum.GetNames<DefaultMixRoute>() });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Gain", HeaderText = "LEVEL %", Width = 70 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Delay", HeaderText = "DELAY MS", Width = 75 });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Muted", HeaderText = "MUTE", Width = 52 });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Isolated", HeaderText = "SOLO", Width = 52 });
        foreach (var item in Result) AddRow(item);

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new Padding(8),
            BackColor = System.Drawing.Color.FromArgb(17, 23, 19)
        };
        Button New(string text)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 34, FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.FromArgb(25, 32, 27) };
            return button;
        }
        var add = New("+ ADD OUTPUT");
        var remove = New("REMOVE");
        var tone = New("TEST TONE");
        var click = New("TEST CLICK");
        var save = New("SAVE LAYOUT");
        var cancel = New("CANCEL");
        add.Click += (_, _) => AddNew();
        remove.Click += (_, _) => RemoveSelected();
        // latencyMs is captured from the constructor and passed to every test run.
        tone.Click += (_, _) => Test(DiagnosticMode.Tone, latencyMs);
        click.Click += (_, _) => Test(DiagnosticMode.Click, latencyMs);
        save.Click += (_, _) =>
        {
            if (ReadRows())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Without allowAdditional, the add and remove buttons are not placed, so the row count
        // stays that of the list passed in.
        if (allowAdditional)
        {
            top.Controls.AddRange(new Control[] { add, remove });
        }
        top.Controls.AddRange(new Control[] { tone, click, save, cancel });
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // The fixed 52-pixel first row holds the button bar, and the grid takes the rest of the
        // height.
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        top.Dock = DockStyle.Fill;
        body.Controls.Add(top, 0, 0);
        body.Controls.Add(grid, 0, 1);
        Controls.Add(body);
        FormClosing += (_, _) => diagnostic?.Dispose();
    }
    /// <summary>
    /// Picks the first endpoint whose ID no row uses yet, comparing case-insensitively across
    /// enabled and disabled rows alike. If every endpoint is taken, the new row gets "DISABLED".
    /// The number in the name is the row count plus five, so with two rows present the new row is
    /// "Output 7".
    /// </summary>
    private void AddNew()
    {
        var used = Rows().Select(x => x.EndpointId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var endpoint = endpoints.FirstOrDefault(x => !used.Contains(x.Device.ID));
        AddRow(new PhysicalOutputSetting
        {
            Name = $"Output {grid.Rows.Count + 5}",
            Role = "Additional",
            EndpointId = endpoint?.Device.ID ?? "DISABLED",
            DefaultMix = DefaultMixRoute.Mono
        });
    }
    /// <summary>
    /// Each row gets its own endpoint list. If the setting's endpoint is not among the current
    /// endpoints, an "UNAVAILABLE • id" entry is put first so the stored ID still has a matching
    /// item in the combo.
    /// </summary>
    private void AddRow(PhysicalOutputSetting item)
    {
        var choices = endpoints.Select(x => new EndpointChoice(x.Device.ID, x.Label)).ToList();
        if (!choices.Any(x => x.Id == item.EndpointId))
        {
            choices.Insert(0, new EndpointChoice(item.EndpointId, "UNAVAILABLE • " + item.EndpointId));
        }
        // Rows() starts from this copy, so properties that have no column keep their values
        // through an edit.
        var row = new DataGridViewRow { Tag = item.Copy() };
        row.CreateCells(grid);
        var combo = (DataGridViewComboBoxCell)row.Cells[3];
        combo.DataSource = choices;
        combo.DisplayMember = nameof(EndpointChoice.Label);
        combo.ValueMember = nameof(EndpointChoice.Id);
        row.Cells[0].Value = item.Enabled;
        row.Cells[1].Value = item.Name;
        row.Cells[2].Value = item.Role;
        row.Cells[3].Value = item.EndpointId;
        row.Cells[4].Value = item.DefaultMix.ToString();
        row.Cells[5].Value = item.GainPercent;
        row.Cells[6].Value = item.DelayMs;
        row.Cells[7].Value = item.Muted;
        row.Cells[8].Value = item.Isolated;
        grid.Rows.Add(row);
    }

    /// <summary>
    /// Lazily yields a new setting per grid row on each enumeration. A level or delay that does not
    /// parse becomes 0, and an unknown mix name becomes the enum's default value. Null text cells
    /// fall back to "Output", "Additional" or "DISABLED". Normalize runs on each item before it is
    /// returned.
    /// </summary>
    private IEnumerable<PhysicalOutputSetting> Rows()
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            Enum.TryParse(Convert.ToString(row.Cells[4].Value), out DefaultMixRoute mix);
            int.TryParse(Convert.ToString(row.Cells[5].Value), out int gain);
            int.TryParse(Convert.ToString(row.Cells[6].Value), out int delay);
            var source = row.Tag as PhysicalOutputSetting;
            var item = source?.Copy() ?? new PhysicalOutputSetting();
            // A check cell that was never set counts as enabled, while unset mute and solo cells
            // count as off.
            item.Enabled = Convert.ToBoolean(row.Cells[0].Value ?? true);
            item.Name = Convert.ToString(row.Cells[1].Value) ?? "Output";
            item.Role = Convert.ToString(row.Cells[2].Value) ?? "Additional";
            item.EndpointId = Convert.ToString(row.Cells[3].Value) ?? "DISABLED";
            item.DefaultMix = mix;
            item.GainPercent = gain;
            item.DelayMs = delay;
            item.Muted = Convert.ToBoolean(row.Cells[7].Value ?? false);
            item.Isolated = Convert.ToBoolean(row.Cells[8].Value ?? false);
            item.Normalize();
            yield return item;
        }
    }

    /// <summary>
    /// Among enabled rows, no endpoint ID may repeat, compared case-insensitively, with "DISABLED"
    /// exempt. Two enabled rows on "abc" and "ABC" are rejected, but one enabled and one disabled
    /// row on the same ID pass. Any exception, from Rows or from this rule, is shown to the user,
    /// and false keeps the dialog open.
    /// </summary>
    private bool ReadRows()
    {
        try
        {
            Result = Rows().ToList();
            if (Result.GroupBy(x => x.EndpointId, StringComparer.OrdinalIgnoreCase)
                .Any(x => x.Key != "DISABLED" && x.Count(y => y.Enabled) > 1))
            {
                throw new InvalidDataException("Each enabled output must use a different Windows endpoint.");
            }
            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Invalid output layout", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }

    /// <summary>
    /// CurrentRow is null when the grid is empty or nothing is selected, and then nothing happens.
    /// </summary>
    private void RemoveSelected()
    {
        if (grid.CurrentRow != null)
        {
            grid.Rows.Remove(grid.CurrentRow);
        }
    }

    /// <summary>
    /// Plays on the current row using its unsaved cell values. Level is clamped to 0–100 and
    /// scaled, so 150 becomes 1.0 and 40 becomes 0.4. Delay is clamped to 0–1000 ms. An endpoint
    /// that is not present now only shows a message.
    /// </summary>
    private void Test(DiagnosticMode mode, int latency)
    {
        if (grid.CurrentRow == null) return;
        var id = Convert.ToString(grid.CurrentRow.Cells[3].Value);
        var endpoint = endpoints.FirstOrDefault(x => x.Device.ID == id);
        if (endpoint == null)
        {
            MessageBox.Show(this, "This configured endpoint is currently unavailable.");
            return;
        }
        int.TryParse(Convert.ToString(grid.CurrentRow.Cells[5].Value), out int gain);
        int.TryParse(Convert.ToString(grid.CurrentRow.Cells[6].Value), out int delay);
        diagnostic?.Dispose();
        diagnostic = new OutputDiagnosticPlayer(
            [new DiagnosticTarget(endpoint.Device, DiagnosticSide.Both, Math.Clamp(gain, 0, 100) / 100f, Math.Clamp(delay, 0, 1000))
            ],
            mode, latency);
        diagnostic.Start();
    }
    /// <summary>
    /// Adds a row, selects it through its Name cell and removes it again. It returns true only if
    /// the count rose by one and then came back to the starting value, leaving the grid as it was.
    /// </summary>
    internal bool VerifyAddRemoveWorkflow()
    {
        var original = grid.Rows.Count;
        AddNew();
        var added = grid.Rows.Count == original + 1;
        grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[1];
        RemoveSelected();
        return added && grid.Rows.Count == original;
    }
    /// <summary>
    /// Reads the rows without the endpoint rule and without changing Result.
    /// </summary>
    internal List<PhysicalOutputSetting> SnapshotForTest() => Rows().ToList();
    /// <summary>
    /// One item in an endpoint combo. Id is the cell value and Label is the displayed text.
    /// </summary>
    private sealed record EndpointChoice(string Id, string Label)
    {
        public override string ToString() => Label;
    }
}
