using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FenneNex.Services;

namespace FenneNex.Pages
{
    /// <summary>
    /// Help &amp; support: registration with the website, then questions to support and their answers.
    /// </summary>
    public partial class HelpPage : UserControl
    {
        /// <summary>The ticket whose thread is shown, if any.</summary>
        private int? _open;

        public HelpPage()
        {
            InitializeComponent();
            // Changed can come from any thread.
            AccountService.Changed += () => Dispatcher.BeginInvoke(new Action(ShowState));
            ShowState();
            // Each visit fetches the ticket list, so new answers show.
            Loaded += async (_, _) => { if (AccountService.IsRegistered) await AccountService.RefreshAsync(); };
        }

        private void ShowState()
        {
            bool registered = AccountService.IsRegistered;
            RegisterPanel.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
            SupportPanel.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;
            AccountText.Text = $"Registered as {AccountService.Name} ({AccountService.Email}).";
            TicketList.ItemsSource = AccountService.Tickets.ToList();
        }

        /// <summary>Puts the cursor where the user starts: the name field, or the subject once registered.</summary>
        public void FocusRegister()
        {
            // Called while the page is being switched in, so the focus waits until it is laid out.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                (AccountService.IsRegistered ? SubjectBox : NameBox).Focus()));
        }

        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            RegisterBtn.IsEnabled = false;
            RegisterStatus.Text = "Registering…";
            var r = await AccountService.RegisterAsync(NameBox.Text, EmailBox.Text);
            RegisterStatus.Text = r.Ok ? "" : r.Error;
            RegisterBtn.IsEnabled = true;
            if (r.Ok) FocusRegister();
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            SendBtn.IsEnabled = false;
            SendStatus.Text = "Sending…";
            var r = await AccountService.NewTicketAsync(SubjectBox.Text, QuestionBox.Text);
            if (r.Ok)
            {
                SubjectBox.Text = QuestionBox.Text = "";
                SendStatus.Text = "Sent ✓ The answer will show below.";
            }
            else SendStatus.Text = r.Error;
            SendBtn.IsEnabled = true;
        }

        private async void Ticket_Selected(object sender, SelectionChangedEventArgs e)
        {
            // A refreshed list clears the selection; the open thread stays.
            if (TicketList.SelectedItem is TicketSummary t) await ShowThreadAsync(t.Number);
        }

        private async System.Threading.Tasks.Task ShowThreadAsync(int number)
        {
            _open = number;
            ThreadPanel.Visibility = Visibility.Visible;
            ReplyStatus.Text = "";
            var r = await AccountService.ReadTicketAsync(number);
            var thread = r.Ok ? r.Body.Deserialize<TicketThread>(AccountService.Json) : null;
            ThreadTitle.Text = thread != null ? $"#{thread.Number} · {thread.Subject}" : r.Error;
            ThreadList.ItemsSource = thread?.Messages;
        }

        private async void Reply_Click(object sender, RoutedEventArgs e)
        {
            if (_open is not int number) return;
            ReplyBtn.IsEnabled = false;
            ReplyStatus.Text = "Sending…";
            var r = await AccountService.ReplyAsync(number, ReplyBox.Text);
            ReplyBtn.IsEnabled = true;
            if (!r.Ok) { ReplyStatus.Text = r.Error; return; }
            ReplyBox.Text = "";
            await ShowThreadAsync(number);
        }
    }
}
