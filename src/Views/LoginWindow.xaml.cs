using System.Windows;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied into the view model.
    /// </summary>
    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = PasswordInput.Password;
    }
}
