using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace RenteNo
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : Window
    {
        private readonly OktaVerifyBootstrapperApplication theApplication;

        public MainView(OktaVerifyBootstrapperApplication theApplication, MainViewModel viewModel)
        {
            DataContext = viewModel;

            this.theApplication = theApplication;

            // Named elements such as LicenseText are only assigned here, so the licence must be
            // loaded after this call.
            InitializeComponent();

            // Returns null if no embedded resource has exactly this name.
            Stream licenseText = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenteNo.Assets.License.rtf");

            LicenseText.Selection.Load(licenseText, DataFormats.Rtf);
            // Collapse the selection to the start so the loaded licence is not left selected.
            LicenseText.Selection.Select(LicenseText.Document.ContentStart, LicenseText.Document.ContentStart);

            // Have to put the focus somewhere to get proper keyboard navigation
            Yay.Focus();
        }

        private void Background_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Allows the installer to be dragged to a new position
            DragMove();
        }

        private void Nay_Click(object sender, RoutedEventArgs e)
        {
            theApplication.HandleNayClick();
        }

        private void Yay_Click(object sender, RoutedEventArgs e)
        {
            theApplication.HandleYayClick();
        }
    }
}
