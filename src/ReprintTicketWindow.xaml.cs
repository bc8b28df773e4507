/*
 * Shows a past sale's receipt from its header and line details, then prints the ticket area on a
 * printer chosen by the user and closes. Cancelling the print dialog leaves the window open.
 */
using System.Windows;
using System.Collections.ObjectModel;

namespace IxmeVo
{
    public partial class ReprintTicketWindow : Window
    {
        public ReprintTicketWindow(VenteModel vente, ObservableCollection<VenteDetailModel> details)
        {
            InitializeComponent();
            
            TxtDate.Text = "Date: " + vente.DateVente;
            TxtTicketRef.Text = "Ticket: " + vente.Reference;
            TxtClient.Text = "Client: " + vente.ClientNom;
            TxtPaiement.Text = "Paiement: " + vente.ModePaiement;
            TxtTotal.Text = $"{vente.Total:N0} FCFA";
            
            // The collection is bound as given, so later additions to it appear in the list.
            ItemsDetails.ItemsSource = details;
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                var originalMargin = TicketVisual.Margin;
                // The margin is zeroed only for printing, so the ticket starts at the page edge.
                // It is restored right after.
                TicketVisual.Margin = new Thickness(0);
                
                // TxtTicketRef already carries the "Ticket: " prefix, so the job name reads
                // "Impression Ticket Ticket: " followed by the reference.
                printDialog.PrintVisual(TicketVisual, "Impression Ticket " + TxtTicketRef.Text);
                
                TicketVisual.Margin = originalMargin;
                Close();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
