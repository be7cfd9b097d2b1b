/*
 * A user control built in code: a StackPanel holding a TextBlock above a ProgressBar. Both
 * dependency properties share one change callback that calls Update, so changing either Text or
 * ShowProgress copies both values onto the children and sets the control's own visibility.
 */
using System.Windows;
using System.Windows.Controls;

namespace Wazup.Helpers
{
    /// <summary>
    /// Shows an indeterminate progress bar with its text while ShowProgress is true, and nothing otherwise.
    /// </summary>
    public class ProgressBarWithText : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ProgressBarWithText), new PropertyMetadata("", OnChanged));

        public static readonly DependencyProperty ShowProgressProperty = DependencyProperty.Register("ShowProgress", typeof(bool), typeof(ProgressBarWithText), new PropertyMetadata(false, OnChanged));

        private readonly TextBlock text = new TextBlock();
        private readonly ProgressBar progressBar = new ProgressBar();

        public ProgressBarWithText()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(text);
            panel.Children.Add(progressBar);
            Content = panel;
            // Change callbacks do not fire for default values, so without this call the control
            // would start visible although ShowProgress is false.
            Update();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool ShowProgress
        {
            get { return (bool)GetValue(ShowProgressProperty); }
            set { SetValue(ShowProgressProperty, value); }
        }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressBarWithText)d).Update();
        }

        private void Update()
        {
            text.Text = Text;
            progressBar.IsIndeterminate = ShowProgress;
            Visibility = ShowProgress ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
