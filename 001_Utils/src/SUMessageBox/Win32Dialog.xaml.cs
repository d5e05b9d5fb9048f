using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Utils;

namespace SUMessageBox
{
    /// <summary>
    /// Interaction logic for Win32Dialog.xaml
    /// </summary>
    public partial class Win32Dialog : Window
    {
        /// <summary>
        /// The folder of the company logo the System Update add-in names (its session\resources folder)
        /// </summary>
        private static readonly string LogoFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Evritra\Vantage\AddinData\EvritraSystemUpdateAddin\session\resources");
        private static readonly TimeSpan AutoCloseTimeout = TimeSpan.FromMinutes(5);

        private readonly TaskCompletionSource<int> result = new TaskCompletionSource<int>();
        private readonly DispatcherTimer autoCloseTimer = new DispatcherTimer();

        private Win32Dialog()
        {
            InitializeComponent();
            Closed += (sender, e) => Finish(Win32DialogResult.Close);
        }

        public static Task<int> ShowAsync(string title, string message, string primaryButton, string secondaryButton, string thirdButton,
            bool isCloseBtnVisible, bool rightToLeft, string warning, string companyLogoName, string companyName,
            string accCloseName, string accCompanyLogoName, bool autoClose)
        {
            Win32Dialog dialog = new Win32Dialog();
            dialog.Title = title;
            dialog.TitleText.Text = title;
            dialog.MessageText.Text = message;
            dialog.FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            if (!string.IsNullOrEmpty(warning))
            {
                dialog.WarningText.Text = warning;
                dialog.WarningText.Visibility = Visibility.Visible;
            }
            SetButton(dialog.PrimaryButton, primaryButton);
            SetButton(dialog.SecondaryButton, secondaryButton);
            SetButton(dialog.ThirdButton, thirdButton);
            dialog.CloseButton.Visibility = isCloseBtnVisible ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(dialog.CloseButton, accCloseName);
            if (!string.IsNullOrEmpty(companyLogoName))
            {
                string logoPath = Path.Combine(LogoFolder, companyLogoName);
                if (CompanyLogoValidation.Instance.ValidateCompanyLogo(logoPath))
                {
                    dialog.CompanyLogo.Source = new BitmapImage(new Uri(logoPath, UriKind.Absolute));
                    dialog.CompanyLogo.Visibility = Visibility.Visible;
                    AutomationProperties.SetName(dialog.CompanyLogo, accCompanyLogoName);
                }
            }
            if (!string.IsNullOrEmpty(companyName))
            {
                dialog.CompanyNameText.Text = companyName;
                dialog.CompanyNameText.Visibility = Visibility.Visible;
            }
            if (autoClose)
            {
                Win32DialogResult timeoutResult = dialog.ThirdButton.Visibility == Visibility.Visible ? Win32DialogResult.Timeout_Later : Win32DialogResult.Timeout_Cancel;
                dialog.autoCloseTimer.Interval = AutoCloseTimeout;
                dialog.autoCloseTimer.Tick += (sender, e) => dialog.Finish(timeoutResult);
                dialog.autoCloseTimer.Start();
            }
            dialog.Show();
            dialog.Activate();
            return dialog.result.Task;
        }

        private static void SetButton(System.Windows.Controls.Button button, string text)
        {
            button.Content = text;
            button.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Answers with the first result given and closes the dialog
        /// </summary>
        private void Finish(Win32DialogResult dialogResult)
        {
            autoCloseTimer.Stop();
            result.TrySetResult((int)dialogResult);
            if (IsVisible)
            {
                Close();
            }
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            Finish(Win32DialogResult.OK_YES);
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            Finish(Win32DialogResult.NO_Cancel);
        }

        private void ThirdButton_Click(object sender, RoutedEventArgs e)
        {
            Finish(Win32DialogResult.Later);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Finish(Win32DialogResult.Close);
        }
    }
}
