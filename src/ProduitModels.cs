/*
 * Holds a cart line that keeps a numeric quantity and its editable text in step, raising change
 * events so bound views refresh the line total. It also holds a plain product record with no
 * change events, which the detail window reads once to fill its fields.
 */
using System;
using System.ComponentModel;

namespace IxmeVo
{
    public class CartItem : INotifyPropertyChanged
    {
        public int ProduitId { get; set; }
        public string Nom { get; set; } = string.Empty;
        public double PrixUnitaire { get; set; }
        
        /// <summary>
        /// Starts at 1 to match the initial "1" text, so a new line counts one unit.
        /// </summary>
        private double _quantite = 1;
        public double Quantite
        {
            get => _quantite;
            set
            {
                if (_quantite != value)
                {
                    _quantite = value;
                    // Writes the text field directly rather than through QuantiteTexte, so no
                    // parse runs. The text uses the current culture's number format.
                    _quantiteTexte = value.ToString();
                    OnPropertyChanged(nameof(Quantite));
                    OnPropertyChanged(nameof(QuantiteTexte));
                    OnPropertyChanged(nameof(TotalLigne));
                }
            }
        }

        private string _quantiteTexte = "1";
        public string QuantiteTexte
        {
            get => _quantiteTexte;
            set
            {
                // Text equal to the current value raises nothing and does not re-parse.
                if (_quantiteTexte != value)
                {
                    _quantiteTexte = value;
                    OnPropertyChanged(nameof(QuantiteTexte));
                    // Dots become commas before parsing as fr-FR, so "1.5" and "1,5" both give
                    // 1.5 whatever the machine's culture. Text that fails to parse leaves the last
                    // valid quantity and total unchanged.
                    if (double.TryParse(value.Replace(".", ","), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), out double val))
                    {
                        // Only the backing field changes here, so listeners get QuantiteTexte and
                        // TotalLigne events but no Quantite event.
                        _quantite = val;
                        OnPropertyChanged(nameof(TotalLigne)); 
                    }
                }
            }
        } 

        public string TypeEmballage { get; set; } = string.Empty;
        /// <summary>
        /// Computed on each read from the backing field. For example, PrixUnitaire 500 with the
        /// text "1.5" gives 750.
        /// </summary>
        public double TotalLigne => PrixUnitaire * _quantite;

        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Has no change notification, so bound views do not see edits made after binding.
    /// </summary>
    public class ProduitModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public double Prix { get; set; }      
        public double Quantite { get; set; }
        public string ImagePath { get; set; } = string.Empty;
        public double PrixAchat { get; set; }
        public double StockInitial { get; set; }
        public double StockAlerte { get; set; }
        public string TypeEmballage { get; set; } = string.Empty;
        public double QuantiteEmballage { get; set; }
        public string EmballageComplet { get; set; } = string.Empty;
        public string DateCreation { get; set; } = string.Empty;
    }
}
