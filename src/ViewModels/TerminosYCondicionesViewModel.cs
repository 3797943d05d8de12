/*
 * Keeps one stored flag, TerminosAceptados, in step with a checkbox: the constructor reads it and
 * AceptarTerminos writes the current IsChecked value back.
 */
using JALRONO.Resources.Languages;
using System.Threading.Tasks;
using JALRONO.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JALRONO.ViewModels;

    public partial class TerminosYCondicionesViewModel : BaseViewModel
    {
        [ObservableProperty]
        bool isChecked;

    public TerminosYCondicionesViewModel()
    {
        // Defaults to false when nothing has been stored yet.
        IsChecked = Preferences.Get("TerminosAceptados", false);
    }
    [RelayCommand]
        async Task AceptarTerminos()
        {
            // Both branches store IsChecked as it is, so accepting with the box unchecked clears
            // an earlier acceptance.
            if (IsChecked)
            {
                Preferences.Set("TerminosAceptados", true);
            }
            else
            {
                Preferences.Set("TerminosAceptados", false);
            }
        }
}
