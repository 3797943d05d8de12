/*
 * Shows the registration page with the given view model as its binding context. The confirm-email
 * entry accepts at most one added character per change, so pasted text is rejected.
 */
using Microsoft.Maui.Controls;
using JALRONO.ViewModels;

namespace JALRONO.Views
{
    public partial class RegistroView : ContentPage
    {
        private string _confirmarCorreoAnterior = string.Empty;

        public RegistroView(RegistroViewModel vm)
        {
            InitializeComponent();
            BindingContext = vm;
        }

        private void OnConfirmarCorreoTextChanged(object? sender, TextChangedEventArgs e)
        {
            string nuevoTexto = e.NewTextValue ?? string.Empty;

            // Typing adds one character each time. Pasting "ab@c" into an empty entry gives 4 - 0
            // > 1, so the text reverts. Deletions give negative differences and are kept.
            if (nuevoTexto.Length - _confirmarCorreoAnterior.Length > 1)
            {
                // Setting Text raises this handler again with the previous text, a difference of
                // 0, so the stored value stays the same.
                EntryConfirmarCorreo.Text = _confirmarCorreoAnterior;
                return;
            }

            _confirmarCorreoAnterior = nuevoTexto;
        }
    }
}
