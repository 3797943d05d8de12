/*
 * Shows the weekend flags, holiday list and exception dates it is handed, read-only. The
 * constructor copies them into get-only properties before InitializeComponent and then binds the
 * popup to itself, so the XAML reads these properties directly. The collections are the caller's
 * own instances, not copies.
 */
using System.Collections.ObjectModel;
using JALRONO.Models;
using Syncfusion.Maui.Popup;

namespace JALRONO.Controls
{
    /// <summary>
    /// Read-only list of the days a credit's schedule skips: sábados, domingos, its holidays and its
    /// specific exception dates.
    /// </summary>
    public partial class DiasOmitidosPopup : SfPopup
    {
        public bool OmitirSabados { get; }
        public bool OmitirDomingos { get; }
        public bool OmitirFestivos { get; }
        public ObservableCollection<FestivoDelCreditoModel> FestivosDelCredito { get; }
        public ObservableCollection<DateTime> ExcepcionesGuardadas { get; }

        public DiasOmitidosPopup(
            bool omitirSabados,
            bool omitirDomingos,
            bool omitirFestivos,
            ObservableCollection<FestivoDelCreditoModel> festivosDelCredito,
            ObservableCollection<DateTime> excepcionesGuardadas)
        {
            OmitirSabados = omitirSabados;
            OmitirDomingos = omitirDomingos;
            OmitirFestivos = omitirFestivos;
            FestivosDelCredito = festivosDelCredito;
            ExcepcionesGuardadas = excepcionesGuardadas;

            // Values are assigned first and the binding context is set last, so the first binding
            // pass already sees them.
            InitializeComponent();
            BindingContext = this;
        }

        private void OnCerrarClicked(object sender, EventArgs e)
        {
            // Closing only hides the popup; nothing is handed back, since the list cannot be
            // edited.
            IsOpen = false;
        }
    }
}
