using LaneOpen.Core;

namespace LaneOpen.App;

/// <summary>Sign-in: the account's email, then the code mailed to it. Closes with OK once the device has a token.</summary>
internal sealed class SignInForm : Form
{
    readonly AccountClient _account;
    readonly Label _prompt = new() { AutoSize = true, Text = Strings.EmailPrompt };
    readonly TextBox _input = new() { Width = 280 };
    readonly Label _error = new() { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(280, 0) };
    readonly Button _next = new() { AutoSize = true, Text = Strings.SendCode };

    public string? Email { get; private set; }
    public string? Token { get; private set; }

    public SignInForm(AccountClient account)
    {
        _account = account;
        Text = Strings.SignInTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill,
        };
        layout.Controls.AddRange([_prompt, _input, _error, _next]);
        Controls.Add(layout);
        AcceptButton = _next;
        _next.Click += async (_, _) => await NextAsync();
    }

    async Task NextAsync()
    {
        _next.Enabled = false;
        _error.Text = "";
        try
        {
            if (Email is null)
            {
                var email = _input.Text.Trim();
                await _account.RequestCodeAsync(email, Strings.LanguageCode);
                Email = email;
                _prompt.Text = Strings.CodePrompt(email);
                _input.Text = "";
                _next.Text = Strings.SignIn;
            }
            else
            {
                Token = await _account.VerifyAsync(Email, _input.Text.Trim(), Environment.MachineName, Strings.LanguageCode);
                DialogResult = DialogResult.OK;
            }
        }
        catch (AccountException ex)
        {
            _error.Text = Strings.For(ex);
        }
        finally
        {
            _next.Enabled = true;
        }
    }
}
