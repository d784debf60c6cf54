/*
 * Gives a PasswordBox a bindable SecureString through attached properties. Setting Attach to true
 * subscribes to PasswordChanged, so typing copies SecurePassword into the Password property.
 * Setting Password from a binding writes the plain text back into the box. A private IsUpdating
 * flag marks writes that come from the box itself, which keeps the two directions from feeding
 * each other.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace AppStream.Components.Helper
{
    public static class PasswordBoxHelper
    {
        /// <summary>
        /// The default value is one SecureString instance held in the metadata.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password",
                typeof(SecureString),
                typeof(PasswordBoxHelper),
                new FrameworkPropertyMetadata(new SecureString(), OnPasswordPropertyChanged));

        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach",
                typeof(bool), typeof(PasswordBoxHelper), new PropertyMetadata(false, Attach));

        /// <summary>
        /// Set only for the duration of PasswordChanged, to tell the change callback that the new
        /// value came from the box.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
           DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordBoxHelper));


        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }

        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }

        public static SecureString GetPassword(DependencyObject dp)
        {
            return (SecureString)dp.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject dp, SecureString value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }

        /// <summary>
        /// The handler is removed first, so that assigning Password below does not raise
        /// PasswordChanged and loop back into SetPassword. Re-adding it afterwards leaves exactly
        /// one subscription.
        /// </summary>
        private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            passwordBox.PasswordChanged -= PasswordChanged;

            // The value is skipped when it came from the box itself, since writing it back would
            // replace text the user is typing. NetworkCredential converts the SecureString into a
            // plain string.
            if (!GetIsUpdating(passwordBox))
            {
                passwordBox.Password = new System.Net.NetworkCredential(string.Empty, (SecureString)e.NewValue).Password;
            }
            passwordBox.PasswordChanged += PasswordChanged;
        }

        private static void Attach(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not PasswordBox passwordBox)
                return;

            // Unsubscribes when Attach goes from true to false, and subscribes when it becomes
            // true.
            if ((bool)e.OldValue)
            {
                passwordBox.PasswordChanged -= PasswordChanged;
            }

            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += PasswordChanged;
            }
        }
        /// <summary>
        /// Typing "a" sets IsUpdating, stores the box's SecurePassword, and fires the change
        /// callback, which skips the write-back before the flag is cleared.
        /// </summary>
        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            SetIsUpdating(passwordBox, true);
            SetPassword(passwordBox, passwordBox.SecurePassword);
            SetIsUpdating(passwordBox, false);
        }
    }
}
