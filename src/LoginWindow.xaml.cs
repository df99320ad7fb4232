/*
 * The sign-in dialog shown before the main window. Sign In refuses an empty username or password
 * before any request, then asks LoginService. On success it keeps the user, token and expiry and
 * closes with a true DialogResult; a refusal shows the server's message and the dialog stays open.
 * Closing it any other way leaves DialogResult unset, which ends the app.
 */
using System;
using System.Windows;
using GradeManagerWpf.Models;
using GradeManagerWpf.Services;

namespace GradeManagerWpf;

public partial class LoginWindow : Window
{
    private readonly LoginService _loginService = new();

    public LoginUser CurrentUser { get; private set; } = new();

    public string Token { get; private set; } = "";

    public string ExpiresAt { get; private set; } = "";

    public LoginWindow()
    {
        InitializeComponent();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        string username = UsernameTextBox.Text.Trim();
        string password = PasswordBox.Password;

        if (username.Length == 0 || password.Length == 0)
        {
            MessageBox.Show(
                "Enter your username and password.",
                "Sign In",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Disabled while the request runs, so it cannot be sent twice.
        SignInButton.IsEnabled = false;

        try
        {
            var result = await _loginService.LoginAsync(username, password);

            if (!result.Success || result.User is null || result.Token is null)
            {
                MessageBox.Show(
                    result.Message ?? "Sign-in failed.",
                    "Sign In",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            CurrentUser = result.User;
            Token = result.Token;
            ExpiresAt = result.ExpiresAt ?? "";
            DialogResult = true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                "Sign-In Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }
}
