using System.ComponentModel;
using Outreach.Local.Core.Push;

namespace Outreach.Local.App;

/// <summary>
/// One timing server reads are sent to: its address and account, whether reads go as they
/// arrive, and the buttons to test it and send what is outstanding. The host does the work.
/// </summary>
internal sealed class TimingServerPanel : GroupBox
{
    /// <summary>
    /// Raised for the settings check box, for any edit of the fields, and for the two buttons.
    /// </summary>
    public event EventHandler? Toggled, SettingsChanged, TestRequested, PushNowRequested;

    readonly CheckBox _show = new() { Text = "Show settings", AutoSize = true };
    readonly Label _state = new() { Text = "Not configured", AutoSize = true, ForeColor = Brand.Muted };
    readonly Panel _body = new() { Visible = false };
    readonly Label _urlLabel = new() { Text = "Address", AutoSize = true };
    readonly TextBox _url = new();
    readonly Label _userLabel = new() { Text = "User", AutoSize = true };
    readonly TextBox _user = new();
    readonly Label _passwordLabel = new() { Text = "Password", AutoSize = true };
    readonly TextBox _password = new() { UseSystemPasswordChar = true };
    readonly CheckBox _live = new() { Text = "Send reads to this server as they arrive", AutoSize = true };
    readonly Button _test = new() { Text = "Test connection" };
    readonly Button _push = new() { Text = "Send everything outstanding" };
    readonly Label _result = new() { AutoSize = false, ForeColor = Brand.Muted };
    readonly ToolTip _tip = new();
    bool _loading;
    /// <summary>The last state shown, given back when the panel stops being withheld.</summary>
    string _shownState = "Not configured";

    public TimingServerPanel(string title, string exampleUrl)
    {
        Text = title;
        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Margin = new Padding(12, 8, 12, 4);
        Width = 736;

        _show.Location = new Point(12, 24);
        _state.Location = new Point(140, 25);
        _body.Location = new Point(8, 48);
        _body.Size = new Size(684, 190);
        _urlLabel.Location = new Point(8, 12);
        _url.Location = new Point(112, 8);
        _url.Width = 280;
        _tip.SetToolTip(_url, "For example " + exampleUrl);
        _userLabel.Location = new Point(8, 44);
        _user.Location = new Point(112, 40);
        _user.Width = 180;
        _passwordLabel.Location = new Point(8, 76);
        _password.Location = new Point(112, 72);
        _password.Width = 180;
        _live.Location = new Point(112, 102);
        _test.Location = new Point(112, 128);
        _test.Size = new Size(130, 28);
        _push.Location = new Point(250, 128);
        _push.Size = new Size(190, 28);
        _result.Location = new Point(8, 162);
        _result.Size = new Size(660, 28);

        _show.CheckedChanged += (_, _) =>
        {
            _body.Visible = _show.Checked;
            Height = (_show.Checked ? _body.Bottom : _show.Bottom) + 8;
            Toggled?.Invoke(this, EventArgs.Empty);
        };
        foreach (var field in new[] { _url, _user, _password })
        {
            field.Leave += (_, _) => Changed();
        }

        _live.CheckedChanged += (_, _) => Changed();
        _test.Click += (_, _) => TestRequested?.Invoke(this, EventArgs.Empty);
        _push.Click += (_, _) => PushNowRequested?.Invoke(this, EventArgs.Empty);

        _body.Controls.AddRange(new Control[] { _urlLabel, _url, _userLabel, _user, _passwordLabel, _password, _live, _test, _push, _result });
        Controls.AddRange(new Control[] { _show, _state, _body });
        Height = _show.Bottom + 8;
    }

    /// <summary>Turns the two buttons on or off while a request is out.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ButtonsEnabled { set { _test.Enabled = value; _push.Enabled = value; } }

    /// <summary>Fills the fields without raising SettingsChanged.</summary>
    public void Load(ServerPushSettings settings)
    {
        _loading = true;
        try
        {
            _url.Text = settings.ServerUrl;
            _user.Text = settings.Username ?? string.Empty;
            _password.Text = settings.Password ?? string.Empty;
            _live.Checked = settings.PushLive;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>The fields laid over <paramref name="current"/>, so what the panel does not show is kept.</summary>
    public ServerPushSettings Read(ServerPushSettings current) => current with
    {
        ServerUrl = _url.Text.Trim(),
        Username = _user.Text.Trim(),
        Password = _password.Text,
        PushLive = _live.Checked,
    };

    public void ShowState(string text) => _state.Text = _shownState = text;

    public void Say(string text, bool ok)
    {
        _result.Text = text;
        _result.ForeColor = ok ? Brand.Muted : Brand.Red;
    }

    /// <summary>Greys the panel and names why in its state and tooltip; null gives it back.</summary>
    public void Withhold(string? reason)
    {
        _body.Enabled = _show.Enabled = reason is null;
        _tip.SetToolTip(this, reason ?? string.Empty);
        _state.Text = reason ?? _shownState;
    }

    void Changed()
    {
        if (!_loading)
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
