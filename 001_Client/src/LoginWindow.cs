/*
 * A login dialog that reads the server, port, user, password and a forget-certificate choice.
 * Connect checks the input and sets DialogResult, and the caller then reads Server, Username,
 * Password and ForgetCertificate.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Seamless.Core;
namespace Seamless.Client;
public sealed partial class LoginWindow : Window {
    readonly TextBox _server, _port, _user;
    readonly PasswordBox _password;
    readonly CheckBox _forget;
    public string? Server { get; private set; }
    public string Username => _user.Text.Trim();
    public string Password => _password.Password;
    public bool ForgetCertificate => _forget.IsChecked == true;
    public LoginWindow(ClientConfig cfg, string? message) : this(cfg, message, false) { }
    /// <summary>
    /// The underscores are removed from the automation name because AccessText uses them to mark
    /// the access key, and Target makes that key move focus to the control.
    /// </summary>
    internal static Label Label(string text, Control target) {
        AutomationProperties.SetName(target, text.Replace("_", "", StringComparison.Ordinal));
        return new Label {
            Content = new AccessText { Text = text, TextWrapping = TextWrapping.Wrap },
            Target = target, Padding = new Thickness(0), Margin = new Thickness(0, 8, 0, 3), Foreground = Ui.Muted,
        };
    }
    void Connect(object a, RoutedEventArgs b) {
        // Join returns null and sets a problem message for bad input, and Server is assigned only
        // once every check passes.
        var joined = ServerAddress.Join(_server.Text, _port.Text, out var problem);
        if (joined is null) { Ui.Warn(this, problem!); return; }
        // Username is trimmed, so a name made only of spaces counts as empty, while the password
        // is checked exactly as typed.
        if (Username.Length == 0 || Password.Length == 0) { Ui.Warn(this, "Preencha usuário e senha."); return; }
        Server = joined;
        DialogResult = true;
    }
    /// <summary>
    /// Focuses the first empty field, in the order server, user and then password.
    /// </summary>
    void OnLoaded(object a, RoutedEventArgs b) {
        (_server.Text.Length == 0 ? _server : string.IsNullOrEmpty(_user.Text) ? (Control)_user : _password).Focus();
    }
}
