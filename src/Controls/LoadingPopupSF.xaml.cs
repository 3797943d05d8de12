using Syncfusion.Maui.Popup;

namespace JALRONO.Controls
{
    /// <summary>
    /// Modal "loading" popup of DialogService: a message, with a spinner unless it was created without
    /// animation. It stays open until IsOpen is set to false.
    /// </summary>
    public partial class LoadingPopupSF : SfPopup
    {
        string _mensaje;

        public LoadingPopupSF(string mensaje, bool sinAnimacion)
        {
            _mensaje = mensaje;
            Animado = !sinAnimacion;

            InitializeComponent();
            BindingContext = this;
        }

        public string Mensaje
        {
            get => _mensaje;
            set
            {
                _mensaje = value;
                OnPropertyChanged();
            }
        }

        public bool Animado { get; }

        /// <summary>
        /// Opens the popup. isAnimate asks for an opening animation; the popup opens the same way either way.
        /// </summary>
        public new void Show(bool isAnimate)
        {
            base.Show();
        }
    }
}
