/*
 * Shows the scheduled dates in ascending order, each pre-flagged when it appears among the current
 * exceptions, so the user can toggle them. Callers await TaskCompletionSource: Accept completes it
 * with the flagged dates, Cancel with null, and both close the popup.
 */
using System.Collections.ObjectModel;
using Syncfusion.Maui.Popup;

namespace JALRONO.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExcepcionesFechaPopup : SfPopup
    {
        public TaskCompletionSource<List<DateTime>> TaskCompletionSource { get; }
        public ObservableCollection<FechaSeleccionable> Opciones { get; } = new();

        public ExcepcionesFechaPopup(
            IEnumerable<DateTime> fechasProgramadas,
            IEnumerable<DateTime> excepcionesActuales)
        {
            InitializeComponent();
            BindingContext = this;

            // Matching uses DateTime equality, so a date with a different time of day is not
            // pre-flagged.
            var actuales = new HashSet<DateTime>(excepcionesActuales);

            foreach (var fecha in fechasProgramadas.OrderBy(f => f))
            {
                Opciones.Add(new FechaSeleccionable
                {
                    Fecha = fecha,
                    Excepcionada = actuales.Contains(fecha)
                });
            }

            TaskCompletionSource = new TaskCompletionSource<List<DateTime>>();
        }

        private void OnAcceptClicked(object sender, EventArgs e)
        {
            var excepcionadas = Opciones
                .Where(o => o.Excepcionada)
                .Select(o => o.Fecha)
                .ToList();

            // TrySetResult keeps a repeated click from throwing once the task is already
            // completed.
            TaskCompletionSource.TrySetResult(excepcionadas);
            IsOpen = false;
        }

        private void OnCancelClicked(object sender, EventArgs e)
        {
            // Null, unlike an empty list, tells the caller that nothing should change.
            TaskCompletionSource.TrySetResult(null);
            IsOpen = false;
        }
    }
}
