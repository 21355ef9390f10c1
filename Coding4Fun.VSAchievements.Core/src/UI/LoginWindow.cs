/*
 * Builds a small fixed-size WPF dialog in code, with a user-name box, a masked token box and a
 * default Sign in button. Clicking the button stores both values in the settings, which saves them
 * and raises UserChanged, and then closes the window. Closing the window any other way leaves the
 * settings unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Coding4Fun.VSAchievements.Core.UI
{
    /// <summary>
    /// Asks for the user name and token of the achievement service and stores them in the
    /// settings, which signs the user in.
    /// </summary>
    public class LoginWindow : Window
    {
        private readonly IAchievementManagerSettings settings;
        private readonly TextBox userName = new TextBox();
        private readonly PasswordBox token = new PasswordBox();

        public LoginWindow(IAchievementManagerSettings settings)
        {
            this.settings = settings;
            Title = "Visual Studio Achievements";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;

            // Because IsDefault is set, pressing Enter in either box also signs in.
            var login = new Button { Content = "Sign in", IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };
            login.Click += OnLoginClick;

            var panel = new StackPanel { Margin = new Thickness(10), MinWidth = 250 };
            panel.Children.Add(new Label { Content = "User name" });
            panel.Children.Add(userName);
            panel.Children.Add(new Label { Content = "Token" });
            panel.Children.Add(token);
            panel.Children.Add(login);
            Content = panel;
        }

        private void OnLoginClick(object sender, RoutedEventArgs e)
        {
            // The values are stored as typed, including empty ones; nothing checks them.
            settings.UserAndToken = Tuple.Create(userName.Text, token.Password);
            Close();
        }
    }
}
