using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Newtonsoft.Json;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Resources.Languages;

namespace JALRONO.ViewModels;

public partial class TutorialesViewModel : BaseViewModel
{
    // Estado de vistos guardado en un contenedor propio de Preferences.
    private const string ContenedorProgreso = "RX.Tutoriales";
    private const string ClaveVistos = "IdsVistos";

    private readonly ITutorialesService tutorialesService;
    private bool cargado;

    public ObservableCollection<TutorialModel> Tutoriales { get; } = [];

    // Filtra la lista al escribirlo; cargado evita filtrar antes de que llegue el catálogo.
    [ObservableProperty]
    public partial string TextoBusqueda { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool MostrarEstado { get; set; }

    [ObservableProperty]
    public partial bool HayError { get; set; }

    [ObservableProperty]
    public partial string MensajeEstado { get; set; } = string.Empty;

    // Catálogo completo sobre el que se aplica el filtro.
    private IReadOnlyList<TutorialModel> catalogo = [];

    public TutorialesViewModel(ITutorialesService tutorialesService)
    {
        this.tutorialesService = tutorialesService;
        Title = AppResources.TutorialesTitulo;
    }

    [RelayCommand]
    private async Task CargarTutorialesAsync()
    {
        // cargado blocks reloading after a success and IsBusy blocks overlapping runs. A failed
        // load leaves cargado false, so the command can be retried.
        if (cargado || IsBusy)
        {
            return;
        }

        IsBusy = true;
        HayError = false;
        MostrarEstado = false;

        try
        {
            catalogo = await tutorialesService.ObtenerTutorialesAsync();

            // La marca vive en Preferences y un catálogo nuevo parte sin vistos,
            // así que el estado se reaplica cada vez que el catálogo se carga.
            HashSet<string> vistos = LeerIdsVistos();
            foreach (TutorialModel tutorial in catalogo)
            {
                tutorial.EsVisto = vistos.Contains(tutorial.Id);
            }

            // Search text typed before the catalog arrived is applied here.
            AplicarFiltro();
            cargado = true;
        }
        catch (Exception)
        {
            HayError = true;
            MensajeEstado = AppResources.TutorialesErrorCarga;
            MostrarEstado = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void AplicarFiltro()
    {
        string filtro = TextoBusqueda?.Trim() ?? string.Empty;
        var comparador = System.Globalization.CultureInfo.CurrentCulture
            .CompareInfo;

        // Ignores case and accents, so "video" matches "Vídeo". A blank filter keeps the whole
        // catalog.
        IEnumerable<TutorialModel> filtrados = catalogo.Where(tutorial =>
            filtro.Length == 0 ||
            comparador.IndexOf(tutorial.Titulo, filtro,
                System.Globalization.CompareOptions.IgnoreCase |
                System.Globalization.CompareOptions.IgnoreNonSpace) >= 0 ||
            comparador.IndexOf(tutorial.Descripcion, filtro,
                System.Globalization.CompareOptions.IgnoreCase |
                System.Globalization.CompareOptions.IgnoreNonSpace) >= 0);

        Tutoriales.Clear();
        // The list is rebuilt in Orden order on every change, whatever order the service returned.
        foreach (TutorialModel tutorial in filtrados.OrderBy(tutorial => tutorial.Orden))
        {
            Tutoriales.Add(tutorial);
        }

        // The message is set even when items remain, but it shows only while MostrarEstado is
        // true. "No results" appears only with an active filter.
        MensajeEstado = filtro.Length == 0
            ? AppResources.TutorialesVacio
            : AppResources.TutorialesSinResultados;
        MostrarEstado = Tutoriales.Count == 0;
    }

    private static HashSet<string> LeerIdsVistos()
    {
        // El default es un JSON vacío: sin esta marca todos los tutoriales aparecen como pendientes.
        string guardado = Preferences.Get(ClaveVistos, "[]", ContenedorProgreso);

        try
        {
            // Ids compare ordinally, so "Intro" and "intro" are different tutorials. A stored
            // "null" yields an empty set.
            return new HashSet<string>(
                JsonConvert.DeserializeObject<string[]>(guardado) ?? [],
                StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // Un valor corrupto no debe impedir abrir la pantalla ni marcar más vistos.
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    [RelayCommand]
    private async Task AlternarVistoAsync(TutorialModel? tutorial)
    {
        if (tutorial == null || string.IsNullOrWhiteSpace(tutorial.Id))
        {
            return;
        }

        try
        {
            // Re-leer antes de escribir evita perder marcas si el estado cambió fuera de la pantalla.
            HashSet<string> vistos = LeerIdsVistos();
            // Remove returns true when the id was already marked, so this toggles: a present id
            // becomes unmarked and an absent one becomes marked.
            bool marcado = !vistos.Remove(tutorial.Id);

            if (marcado)
            {
                vistos.Add(tutorial.Id);
            }

            // Written back as a JSON array, the form LeerIdsVistos reads as string[]. EsVisto
            // changes only after the write succeeds.
            Preferences.Set(ClaveVistos, JsonConvert.SerializeObject(vistos), ContenedorProgreso);
            tutorial.EsVisto = marcado;
        }
        catch (Exception)
        {
            // Si la escritura en Preferences falla se avisa al usuario.
            await RxAlertHelper.ShowAlertAsync(Title,
                "No se pudo guardar el estado del tutorial. Inténtalo de nuevo.",
                RxAlertType.Success);
        }
    }

    [RelayCommand]
    private async Task AbrirVideoAsync(TutorialModel? tutorial)
    {
        if (tutorial == null)
        {
            return;
        }

        // Tutorial sin video todavía: se avisa en lugar de no hacer nada.
        if (string.IsNullOrWhiteSpace(tutorial.UrlVideo))
        {
            await RxAlertHelper.ShowAlertAsync(Title,
                AppResources.TutorialesVideoPendiente, RxAlertType.Success);
            return;
        }

        try
        {
            // Solo se aceptan URLs https de dominios youtube.com / youtu.be.
            if (!Uri.TryCreate(tutorial.UrlVideo, UriKind.Absolute, out Uri? uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || (!uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)
                    && !uri.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase)
                    && !uri.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)))
            {
                await RxAlertHelper.ShowAlertAsync(Title,
                    AppResources.TutorialesErrorAbrir, RxAlertType.Success);
                return;
            }

            bool opened = await Launcher.Default.OpenAsync(uri);

            // OpenAsync returns false when no app on the device can handle the link.
            if (!opened)
            {
                await RxAlertHelper.ShowAlertAsync(Title,
                    AppResources.TutorialesErrorAbrir, RxAlertType.Success);
            }
        }
        catch (Exception)
        {
            await RxAlertHelper.ShowAlertAsync(Title,
                AppResources.TutorialesErrorAbrir, RxAlertType.Success);
        }
    }

    partial void OnTextoBusquedaChanged(string value)
    {
        if (cargado)
        {
            AplicarFiltro();
        }
    }
}
