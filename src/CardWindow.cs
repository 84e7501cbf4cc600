using System.Windows;
using System.Windows.Controls;

namespace Resto.Front.Api.BonusBagPlugin
{
    /// <summary>
    /// Asks for the card to be swiped. OK or Enter keeps the read track in Track and closes;
    /// closing without a card leaves Track null.
    /// </summary>
    public class CardWindow : Window
    {
        private readonly TextBox track_box = new TextBox();

        public string Track { get; private set; }

        public CardWindow()
        {
            Title = "САКВОЯЖ Бонус";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;

            Button ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };
            ok.Click += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(track_box.Text))
                    Track = track_box.Text.Trim();
                Close();
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "Проведите картой" });
            panel.Children.Add(track_box);
            panel.Children.Add(ok);
            Content = panel;
            Loaded += (s, e) => track_box.Focus();
        }
    }
}
